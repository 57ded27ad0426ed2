/*
 * Keeps one process-wide SignalR connection to the admin server's applicationHub and turns its hub
 * messages into .NET events. Connect builds a connection and proxy, registers one handler per hub
 * message name, stores both in static fields and blocks until the start finishes. Each handler
 * deserializes its string payload into a SignalModel of the matching data type and raises
 * OnOrderSignalReceived or OnOrderItemSignalReceived with the order number, plus the item sequence
 * for item signals. Disconnect stops and disposes the stored connection.
 */
using System;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Ellalix.Cyrorel.Tools.AWI.Properties;
using NLog;

namespace Ellalix.Cyrorel.Tools.AWI.Communication.SignalR
{
    /// <summary>
    /// Signal kinds passed to subscribers; each handler registered in Connect raises the member
    /// with the same name as its hub message.
    /// </summary>
    public enum CyrorelSignal { OrderPlaced, PaymentReceived, OrderItemApproved, OrderItemDenied, OrderItemStatusChanged }
    public static class CyrorelSignalRClient
    {
        /// <summary>
        /// Signature for order-level signals, raised for OrderPlaced and PaymentReceived.
        /// </summary>
        public delegate void OrderSignalReceived(CyrorelSignal signal, int orderNumber);

        /// <summary>
        /// Signature for item-level signals, raised for OrderItemApproved and OrderItemDenied,
        /// adding the item's sequence taken from the payload.
        /// </summary>
        public delegate void OrderItemSignalReceived(CyrorelSignal signal, int orderNumber, int orderItemSeq);

        /// <summary>
        /// True while a stored connection is not disconnected (a dropped connection that is
        /// reconnecting still counts).
        /// </summary>
        public static bool IsConnected
        {
            get { return _hubConnection != null && _hubConnection.State != ConnectionState.Disconnected; }
        }

        /// <summary>
        /// Replaced only when Connect finds it null or disconnected.
        /// </summary>
        private static HubConnection _hubConnection;
        private static IHubProxy _hubProxy;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public static event OrderSignalReceived OnOrderSignalReceived;
        public static event OrderItemSignalReceived OnOrderItemSignalReceived;

        public static void Connect(string token)
        {
            try
            {
                // A live or reconnecting connection is reused, so repeated Connect calls neither
                // open a second connection nor register the handlers again.
                if (_hubConnection == null || _hubConnection.State == ConnectionState.Disconnected)
                {
                    if (_hubConnection != null)
                    {
                        _hubConnection.Stop();
                        _hubConnection.Dispose();
                    }

                    // The hub URL is AdminDomain followed by /signalr, so AdminDomain is expected
                    // without a trailing slash.
                    var url = Settings.Default.AdminDomain + "/signalr";
                    // The second argument is the query string, so the token reaches the server as
                    // the token query parameter.
                    var hubConnection = new HubConnection(url, "token=" + token);
                    // The proxy and its handlers are set up before Start, as SignalR needs hub
                    // proxies to exist before the connection starts.
                    var hubProxy = hubConnection.CreateHubProxy("applicationHub");

                    // Allows up to one minute for a transport to connect.
                    hubConnection.TransportConnectTimeout = new TimeSpan(0, 1, 0);

                    hubProxy.On<string>("OrderPlaced", (payload) =>
                    {
                        // A malformed payload or a missing Data throws here when the message
                        // arrives, outside the try block of Connect.
                        var result = JsonConvert.DeserializeObject<SignalModel<OrderPlacedSignalData>>(payload);
                        // The null-conditional Invoke skips the call when nobody has subscribed.
                        OnOrderSignalReceived?.Invoke(CyrorelSignal.OrderPlaced, result.Data.OrderNumber);
                    });

                    hubProxy.On<string>("PaymentReceived", (payload) =>
                    {
                        var result = JsonConvert.DeserializeObject<SignalModel<PaymentReceivedSignalData>>(payload);
                        OnOrderSignalReceived?.Invoke(CyrorelSignal.PaymentReceived, result.Data.OrderNumber);
                    });

                    hubProxy.On<string>("OrderItemApproved", (payload) =>
                    {
                        var result = JsonConvert.DeserializeObject<SignalModel<OrderItemApprovalData>>(payload);
                        OnOrderItemSignalReceived?.Invoke(CyrorelSignal.OrderItemApproved, result.Data.OrderNumber, result.Data.OrderItemSeq);
                    });

                    hubProxy.On<string>("OrderItemDenied", (payload) =>
                    {
                        // Denials use the same payload type as approvals; only the raised signal
                        // differs.
                        var result = JsonConvert.DeserializeObject<SignalModel<OrderItemApprovalData>>(payload);
                        OnOrderItemSignalReceived?.Invoke(CyrorelSignal.OrderItemDenied, result.Data.OrderNumber, result.Data.OrderItemSeq);
                    });

                    // Fields are assigned before the start, so a failed attempt is still stopped
                    // and disposed by the next Connect or Disconnect; it leaves IsConnected false.
                    _hubConnection = hubConnection;
                    _hubProxy = hubProxy;

                    // Wait blocks the caller until the start succeeds or fails; a failure comes
                    // out as an AggregateException and is caught below.
                    hubConnection.Start().Wait();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers find out through IsConnected.
                _logger.Error(ex, "Failed to connect to Cyrorel via SignalR");
            }
        }

        /// <summary>
        /// Errors while stopping are swallowed; the field is not cleared, but the stopped connection
        /// makes IsConnected false afterwards.
        /// </summary>
        public static void Disconnect()
        {
            try
            {
                if (_hubConnection != null)
                {
                    _hubConnection.Stop();
                    _hubConnection.Dispose();
                }
            }
            catch { }
        }    
    }
}
