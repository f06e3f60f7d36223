/*
 * Forwards each call from a COM client to a sessionful WCF service through the channel held in
 * com. It turns COM Variant arguments such as DBNull or a single value into the object arrays the
 * contract expects, and turns most failures into COMException. Set_Appserver has to run first,
 * because until then com is null and every call fails. ProgramLogin keeps its input in g_data_in,
 * and InicializaServer uses that together with the stored host and port to rebuild the channel and
 * log in again after a dropped connection. After that reconnect, the provider reads send their
 * request once more, while updates and SQL only report the failure.
 */
using System;
using KNmRelruBD.ServiceReference;
using System.ServiceModel;
using ValreviaDiscovery;
using System.Runtime.InteropServices;

namespace KNmRelruBD{
        /// <summary>
        /// COM clients register and create the object by this Guid and ProgId, so changing them
        /// breaks existing registrations. AutoDual lays out the class interface from the order of
        /// the public members, so reordering them changes it for early-bound clients.
        /// </summary>
        [ComVisible(true)  ,
        ClassInterface(ClassInterfaceType.AutoDual),
        Guid("2D6F4C8B-76C3-49DE-9F05-D39DE66C239A"),
        ProgId("KNmRelruBD.KNmRelru")]
        public class KNmRelru : IAppServerCom, Midas.IAppServer, IDisposable
        {
            /// <summary>
            /// The WCF channel proxy used by every call. It is replaced only by Set_Appserver, and
            /// is cast to IClientChannel for Abort, Close and State.
            /// </summary>
            private IKNmRelruWCF com;
            /// <summary>
            /// The input of the last ProgramLogin call. InicializaServer sends it again after
            /// building a new channel.
            /// </summary>
            private object g_data_in;
            /// <summary>
            /// Receives the output of the login sent again by InicializaServer, which checks
            /// whether it holds a boxed int.
            /// </summary>
            private object g_data_out;
            /// <summary>
            /// Error text from the login sent again by InicializaServer, used as the message when
            /// that login fails.
            /// </summary>
            private string g_Txterror;
            /// <summary>
            /// Host and port from the last Set_Appserver call, kept so that InicializaServer can
            /// build the channel again.
            /// </summary>
            private string g_host;
            private string g_port;
            /// <summary>
            /// Fixed user-facing text about an inactivity timeout and logging in again. It is
            /// appended to an exception's full type name: directly in the AS_ methods and Generic,
            /// and after two spaces in the methods from BuscarFechaServidor on.
            /// </summary>
            String Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
           
            #region IAppSrv Members
            /// <summary>
            /// Sends a change set to the named provider. A null result is returned as DBNull.Value,
            /// which COM interop passes as a Variant null, not as an empty Variant.
            /// </summary>
            public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
            {
                object lObjValor;
                try
                {
                    lObjValor = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                    if (lObjValor == null)
                        return DBNull.Value;
                    return lObjValor;

                }
                catch (FaultException eex)
                {
                    // FaultException derives from CommunicationException, so this catch has to
                    // come before the CommunicationException one. Otherwise server faults would
                    // trigger a reconnect. Only the fault message is passed on.
                    throw new COMException(eex.Message);
                }
                catch (CommunicationException cex)
                {
                    // After a dropped connection a fresh channel with a fresh login is made ready
                    // for the next call, but the Delta is not sent again: the server may already
                    // have applied it before the drop. A failure of the reconnect is not caught
                    // and reaches the caller as a plain .NET exception.
                    InicializaServer();
                    throw new COMException(cex.Message);

                }
                catch (TimeoutException exTE)
                {
                    // A timeout also reconnects before reporting, and the Delta is not sent again
                    // here either.
                    InicializaServer();
                    throw new COMException(exTE.GetType().FullName + this.Message);
                }
                catch (Exception ex)
                {
                    // Any other exception, such as a NullReferenceException when Set_Appserver has
                    // not run, becomes a COMException whose text is the exception's full type name
                    // directly followed by its message.
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }

            public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
            {
                // Normalises the Variants before sending. A null CommandText becomes "". A DBNull
                // Params becomes "", and then, like any value that is not an array, is wrapped in
                // a one-element array. For example, Params = 5 is sent as { 5 } and DBNull is sent
                // as { "" }.
                if (CommandText == null)
                    CommandText = "";
                if (Params is DBNull)
                    Params = "";
                object[] lArrParams;
                if (Params is object[] && !(Params is DBNull))
                    lArrParams = (object[])Params;
                else
                {
                    lArrParams = new object[1];
                    lArrParams[0] = Params;
                }

                try
                {
                    object lObjValor;
                    lObjValor = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref lArrParams, ref OwnerData);
                    // The caller's Params is replaced by an empty string, so whatever the server
                    // wrote back into lArrParams is not returned through COM.
                    Params = "";
                    return lObjValor;
                }
                catch (FaultException eex)
                {
                    throw new COMException(eex.Message);
                }
                catch (CommunicationException)
                {
                    // Reconnects and sends the same request and array once more. A second failure,
                    // or a failure inside InicializaServer, is not caught by this try and escapes
                    // as the exception thrown.
                    InicializaServer();
                    object lObjValor2 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref lArrParams, ref OwnerData);
                    Params = "";
                    return lObjValor2;

                }
                catch (TimeoutException)
                {
                    // Unlike the other provider reads, a timeout here also reconnects and retries
                    // once.
                    InicializaServer();
                    object lObjValor3 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref lArrParams, ref OwnerData);
                    Params = "";
                    return lObjValor3;
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }

            public object AS_DataRequest(string ProviderName, object Data)
            {
                // Declared outside the try so that the retry in the CommunicationException catch
                // can send the same array again.
                object [] lArrParams = null;
                try
                {
                // Data must be DBNull or an object array. DBNull is sent as { "" }, and any other
                // value makes the cast throw InvalidCastException, which the last catch reports.
                if (!(Data is DBNull))
                    lArrParams = (object[])Data;
                else
                {
                    lArrParams = new object[1];
                    lArrParams[0] = "";
                }
                    return com.AS_DataRequest(ProviderName, lArrParams);

                }
                catch (FaultException eex)
                {
                    throw new COMException(eex.Message);
                }
                catch (CommunicationException)
                {

                    // Reconnects and sends the request once more. If the retry fails again, the
                    // exception escapes without conversion.
                    InicializaServer();
                    return com.AS_DataRequest(ProviderName, lArrParams);
                }

                catch (TimeoutException exTE)
                {
                    // A timeout is reported without a reconnect, so com keeps the channel the call
                    // timed out on.
                    throw new COMException(exTE.GetType().FullName + this.Message);

                }

                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }
                
            public object AS_GetProviderNames()
            {
                try
                {
                    // Asks the server for its provider names; the result is returned as received.
                    return com.AS_GetProviderNames();

                }
                catch (FaultException eex)
                {
                    throw new COMException(eex.Message);
                }
                catch (CommunicationException)
                {
                    // Same single reconnect and retry as AS_DataRequest.
                    InicializaServer();
                    return com.AS_GetProviderNames();
                }

                catch (TimeoutException exTE)
                {
                    throw new COMException(exTE.GetType().FullName + this.Message);

                }

                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }

            public object AS_GetParams(string ProviderName, ref object OwnerData)
            {
                try
                {
                    // OwnerData is passed by reference, so the server's value replaces the
                    // caller's when the call succeeds.
                    return com.AS_GetParams(ProviderName, ref OwnerData);

                }
                catch (FaultException eex)
                {
                    throw new COMException(eex.Message);
                }
                catch (CommunicationException)
                {
                    // Same single reconnect and retry; the OwnerData passed again is the caller's,
                    // since the failed call did not return a value for it.
                    InicializaServer();
                    return com.AS_GetParams(ProviderName, ref OwnerData);
                }

                catch (TimeoutException exTE)
                {
                    throw new COMException(exTE.GetType().FullName + this.Message);

                }

                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }

            public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
            {
                try
                {
                    // Sends a row request; RequestType is passed through unchanged.
                    return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);

                }
                catch (FaultException eex)
                {
                    throw new COMException(eex.Message);
                }
                catch (CommunicationException)
                {

                    // Same single reconnect and retry as the other provider reads.
                    InicializaServer();
                    return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);

                }
                catch (TimeoutException exTE)
                {

                    throw new COMException(exTE.GetType().FullName + this.Message);
                }

                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }

            /// <summary>
            /// Unlike the provider reads above, an execute is never retried after a dropped
            /// connection. The failure is reported as a COMException instead.
            /// </summary>
            public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
            {
                try
                {
                    com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);

                }
                catch (FaultException eex)
                {
                    throw new COMException(eex.Message);
                }
                catch (CommunicationException cex)
                {
                    // There is no reconnect here, so com keeps the failed channel until a method
                    // that calls InicializaServer, or a new Set_Appserver, replaces it.
                    throw new COMException(cex.Message);
                }
                catch (TimeoutException exTE)
                {
                    throw new COMException(exTE.GetType().FullName + this.Message);
                    
                }
                catch (Exception ex)
                {
                    throw new COMException(ex.GetType().FullName + ex.Message);
                }
            }

            #endregion
           
            #region IAppServerCom

                public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
                {
                    object[] lObjParams;
                          

                    try
                    {
                        // Stored before the cast and the call, so even a login that fails or
                        // throws becomes the input that InicializaServer sends again.
                        g_data_in = p_data_in;
                        object[] lObjData = (object[])p_data_in;
                        // The return value comes straight from the server. InicializaServer treats
                        // 1 as a failed login.
                        var valor = com.ProgramLogin(lObjData, out lObjParams, out p_txtError);
                        p_data_out = lObjParams;
                        return valor;
                        
                    }
                    catch (FaultException eex)
                    {
                        throw new COMException(eex.Message);
                    }
                    catch (CommunicationException cex)
                    {
                        // A login that did not reach the server is returned as 0, not thrown. The
                        // boxed int in p_data_out marks that case, because a server reply gives an
                        // object array or null.
                        p_data_out = 0;
                        p_txtError = cex.Message;
                        return 0;
                    }
                    catch (TimeoutException exTE)
                    {
                        p_data_out = 0;
                        p_txtError = exTE.Message;
                        return 0;
                    }
                    catch (Exception ex)
                    {
                        // Other exceptions, such as InvalidCastException when p_data_in is not an
                        // array, keep only their message and lose the type name.
                        throw new COMException(ex.Message);
                    }
                }
            
                public int Generic(object pDataIN, out object pDataOUT)
                {
                    object[] lArrDatos;
                    // DBNull is sent as { "" }. The cast in the else branch runs before the try,
                    // so a value that is neither DBNull nor an array throws InvalidCastException
                    // straight to the caller.
                    if (pDataIN is DBNull)
                    {
                        lArrDatos = new object[1];
                        lArrDatos[0] = "";
                    }
                    else
                        lArrDatos = (object[])pDataIN;
                    try
                    {
                        object[] lObjParams;
                        int lValor = com.Generic(lArrDatos, out lObjParams);
                        pDataOUT = lObjParams;
                        return lValor;
                    }
                    catch (FaultException eex)
                    {
                        throw new COMException(eex.Message);
                    }

                    catch (CommunicationException exC)
                    {

                        // No reconnect here; a dropped connection is reported with the inactivity
                        // text.
                        throw new COMException(exC.GetType().FullName + this.Message);
                    }

                    catch (TimeoutException exTE)
                    {

                        throw new COMException(exTE.GetType().FullName + this.Message);
                    }

                    catch (Exception ex)
                    {
                        throw new COMException(ex.GetType().FullName + ex.Message);
                    }

                }
                
                public DateTime BuscarFechaServidor()
                {
                    try
                    {
                        // Returns the server's DateTime as received.
                        return com.BuscarFechaServidor();
                    }
                    catch (FaultException eex)
                    {
                        throw new COMException(eex.Message);
                    }

                    catch (CommunicationException exC)
                    {

                        // Failures from this method on are reported as the full type name, two
                        // spaces and then the message.
                        throw new COMException(exC.GetType().FullName + "  " + this.Message);
                    }

                    catch (TimeoutException exTE)
                    {

                        throw new COMException(exTE.GetType().FullName + "  " + this.Message);
                    }

                    catch (Exception ex)
                    {
                        throw new COMException(ex.GetType().FullName + "  " + ex.Message);
                    }
                }
                
                public void ActualizarSalidas(string pStCodProg)
                {
                    try
                    {
                        // Sends the code string to the server; nothing is returned.
                        com.ActualizarSalidas(pStCodProg);
                    }
                    catch (FaultException eex)
                    {
                        throw new COMException(eex.Message);
                    }

                    catch (CommunicationException exC)
                    {

                        throw new COMException(exC.GetType().FullName + "  " + this.Message);
                    }

                    catch (TimeoutException exTE)
                    {

                        throw new COMException(exTE.GetType().FullName + "  " + this.Message);
                    }

                    catch (Exception ex)
                    {
                        throw new COMException(ex.GetType().FullName + "  " + ex.Message);
                    }

                }

                public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
                {
                    try
                    {
                        // The cast is inside the try, so an input that is not an array is reported
                        // as a COMException naming InvalidCastException.
                        object[] lArrPrograma = (object[])pArrPrograma;
                        object[] lObjParams;
                        com.BuscarPathProgramaArreglo(lArrPrograma, pStParams, pStTipUsua, pStCodUsua, out lObjParams);
                        // pDataOUT receives the array the server returned, unchanged.
                        pDataOUT = lObjParams;

                    }
                    catch (FaultException eex)
                    {
                        throw new COMException(eex.Message);
                    }

                    catch (CommunicationException exC)
                    {

                        throw new COMException(exC.GetType().FullName + "  " + this.Message);
                    }

                    catch (TimeoutException exTE)
                    {

                        throw new COMException(exTE.GetType().FullName + "  " + this.Message);
                    }

                    catch (Exception ex)
                    {
                        throw new COMException(ex.GetType().FullName + "  " + ex.Message);
                    }

                }
               
                public int GenerarRMT(object pDataIN)
                {
                    try
                    {
                        // pDataIN must be an object array; the server's int is returned unchanged.
                        object[] lArrDatos = (object[])pDataIN;

                        return com.GenerarRMT(lArrDatos);
                    }
                    catch (FaultException eex)
                    {
                        throw new COMException(eex.Message);
                    }

                    catch (CommunicationException exC)
                    {

                        throw new COMException(exC.GetType().FullName + "  " + this.Message);
                    }

                    catch (TimeoutException exTE)
                    {

                        throw new COMException(exTE.GetType().FullName + "  " + this.Message);
                    }

                    catch (Exception ex)
                    {
                        throw new COMException(ex.GetType().FullName + "  " + ex.Message);
                    }

                }
                
                public void AsignaEmpresa(object pDataIN)
                {
                    try
                    {
                        // pDataIN must be an object array; the call returns nothing.
                        object[] lArrDatos = (object[])pDataIN;
                        com.AsignaEmpresa(lArrDatos);
                    }
                    catch (FaultException eex)
                    {
                        throw new COMException(eex.Message);
                    }

                    catch (CommunicationException exC)
                    {

                        throw new COMException(exC.GetType().FullName + "  " + this.Message);
                    }

                    catch (TimeoutException exTE)
                    {

                        throw new COMException(exTE.GetType().FullName + "  " + this.Message);
                    }

                    catch (Exception ex)
                    {
                        throw new COMException(ex.GetType().FullName + "  " + ex.Message);
                    }

                }
               
                /// <summary>
                /// Same reconnect as AS_ApplyUpdates. The SQL statement is not sent again after a
                /// reconnect, as the server may have run it before the connection dropped.
                /// </summary>
                public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
                {
                    object[] lArrDatos;
                    object[] lObjParams;
                    int lValor;

                    try
                    {
                        lArrDatos = (object[])pDataIN;
                        lValor = com.EjecutarSQL(lArrDatos, out lObjParams, out pStError);
                        pDataOUT = lObjParams;
                        return lValor;
                    }
                    catch (FaultException eex)
                    {
                        throw new COMException(eex.Message);
                    }

                    catch  (CommunicationException exC)
                    {

                        // The reconnect runs before the throw, so the next call on this object
                        // uses a new channel and session. If the reconnect itself fails, its
                        // exception escapes in place of this one.
                        InicializaServer();
                        throw new COMException(exC.GetType().FullName + "  " + this.Message);
                    }

                    catch (TimeoutException exTE)
                    {
                        InicializaServer();
                        throw new COMException(exTE.GetType().FullName + "  " + this.Message);

                                      
                    }

                    catch (Exception ex)
                    {
                        throw new COMException(ex.GetType().FullName + "  " + ex.Message);
                    }
                }

                #endregion

            /// <summary>
            /// Reconnects by rebuilding the channel from the last Set_Appserver arguments and then
            /// replaying the last ProgramLogin input. If no login has run yet, g_data_in is null
            /// and the replay cast yields a null array. A login result of 1, or a login that did
            /// not reach the server, is turned into a COMException carrying the error text.
            /// </summary>
            private void InicializaServer()
                {
                    // The contract requires sessions, so a new channel starts a new server
                    // session, and the login has to be sent again on it before the channel is
                    // used.
                    Set_Appserver(g_host, g_port);
                    
                    // This calls the public ProgramLogin, which stores g_data_in again and
                    // returns communication and timeout failures as 0 with p_data_out = 0 and the
                    // message in p_txtError. Such a login did not happen, so it fails here too.
                    if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1 || g_data_out is int)
                        throw new COMException(g_Txterror);
                    
                 }

            /// <summary>
            /// Creates a new channel on every call and keeps the arguments for reconnects. The old
            /// channel in com is aborted before it is replaced.
            /// </summary>
            public void Set_Appserver(string host, string port)
                {
                    // Stored first, so that later reconnects reuse these values even if building
                    // the channel below throws.
                    g_host = host;
                    g_port = port;
                    // Abort is used because Close throws on a faulted channel, and the old channel
                    // is often faulted when this runs during a reconnect.
                    if (com != null)
                        ((IClientChannel)com).Abort();
                    // Only the wrapper's Channel is kept. The cast of com to IClientChannel
                    // elsewhere works because WCF channel proxies implement IClientChannel.
                    ServiceWrapper<IKNmRelruWCF> KNmRelruWrapper = new ServiceWrapper<IKNmRelruWCF>(host, port);
                    com = KNmRelruWrapper.Channel;
            }

            private void OnChannelFaulted(Object sender, EventArgs e)
            {
            }

            /// <summary>
            /// The channel is not set to null, so Dispose can be called again. A Close that fails
            /// on a channel that has not faulted is not caught.
            /// </summary>
            public void Dispose()
            {
            if (com != null)
                {
                    // Close on a faulted channel throws, so a faulted channel is aborted instead.
                    if (((IClientChannel)com).State == CommunicationState.Faulted)
                        ((IClientChannel)com).Abort();
                    else
                        ((IClientChannel)com).Close();

                }
            }

        }

            /// <summary>
            /// A dual COM interface with its own Guid. Early-bound clients depend on the order of
            /// its members, so new members belong at the end.
            /// </summary>
            [ComVisible(true), Guid("C2EA64C1-7A4A-434D-9780-941F82659D07")]
            public interface IAppServerCom
            {
                /// <summary>
                /// Builds the channel every other member uses, so it is called first, followed by
                /// ProgramLogin.
                /// </summary>
                void Set_Appserver(string host, string port);
                /// <summary>
                /// Returns 0 with an int in p_data_out when the server was not reached.
                /// </summary>
                int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
                int Generic(object pDataIN, out object pDataOUT);
                DateTime BuscarFechaServidor();
                void ActualizarSalidas(string pStCodProg);
                void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
                int GenerarRMT(object pDataIN);
                void AsignaEmpresa(object pDataIN);
                int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
            }
        }
