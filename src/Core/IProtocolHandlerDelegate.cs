/*
 * Declares what a ProtocolHandler calls on its owner. ProtocolHandlerSendData carries outgoing
 * bytes, and there is one DidHandle callback for each incoming message type, each receiving the
 * message as its concrete class. Every method also passes the handler itself and an untyped
 * context object, which this interface neither inspects nor constrains, so the implementer must
 * know what the handler placed there. Adding a message type means adding a method here, which
 * every implementer must then provide.
 */
namespace Elbenix.AirMount.Core {

    public interface IProtocolHandlerDelegate {
        /// <summary>
        /// Outgoing path: the handler passes raw bytes to the delegate for sending. The context is
        /// the only hint about where they should go.
        /// </summary>
        void ProtocolHandlerSendData(ProtocolHandler handler,
            byte[] data, object context);

        /// <summary>
        /// From here on, each callback receives a concrete message class, so the delegate needs no
        /// casts or type switches.
        /// </summary>
        void ProtocolHandlerDidHandleMessageReceiveComplete(
            ProtocolHandler handler,
            MessageReceiveComplete message,
            object context);

        void ProtocolHandlerDidHandleMessageAck(ProtocolHandler handler,
            MessageAck message, object context);

        void ProtocolHandlerDidHandleMessageRequestToTransfer(
            ProtocolHandler handler,
            MessageRequestToTransfer message, object context);

        void ProtocolHandlerDidHandleMessageAcceptTransfer(
            ProtocolHandler handler,
            MessageAcceptTransfer message, object context);

        void ProtocolHandlerDidHandleMessageRejectTransfer(
            ProtocolHandler handler,
            MessageRejectTransfer message, object context);

        void ProtocolHandlerDidHandleMessageRequestToDisconnect(
            ProtocolHandler handler,
            MessageRequestToDisconnect message,
            object context);

        /// <summary>
        /// Pairing uses separate request, accept, reject and unpair message types, each reaching
        /// its own callback.
        /// </summary>
        void ProtocolHandlerDidHandleMessageRequestToPair(
            ProtocolHandler handler,
            MessageRequestToPair message, object context);

        void ProtocolHandlerDidHandleMessageAcceptPairing(
            ProtocolHandler handler,
            MessageAcceptPairing message, object context);

        void ProtocolHandlerDidHandleMessageRejectPairing(
            ProtocolHandler handler,
            MessageRejectPairing message, object context);

        void ProtocolHandlerDidHandleMessageRequestToUnpair(
            ProtocolHandler handler,
            MessageRequestToUnpair message, object context);

        void ProtocolHandlerDidHandleMessageReadyToBeMounted(
            ProtocolHandler handler,
            MessageReadyToBeMounted message, object context);

        void ProtocolHandlerDidHandleMessageReadyToBeUnmounted(
            ProtocolHandler handler,
            MessageReadyToBeUnmounted message, object context);

        /// <summary>
        /// AMP traffic arrives as three distinct kinds, request, response and notification, each
        /// through its own callback.
        /// </summary>
        void ProtocolHandlerDidHandleMessageAMPRequest(
            ProtocolHandler handler,
            MessageAMPRequest message, object context);

        void ProtocolHandlerDidHandleMessageAMPResponse(
            ProtocolHandler handler,
            MessageAMPResponse message, object context);

        void ProtocolHandlerDidHandleMessageAMPNotification(
            ProtocolHandler handler,
            MessageAMPNotification message, object context);

        void ProtocolHandlerDidHandleMessageRequestDeviceProperty(
            ProtocolHandler handler,
            MessageRequestDeviceProperty message, object context);

        void ProtocolHandlerDidHandleMessageDeviceProperty(
            ProtocolHandler handler,
            MessageDeviceProperty message, object context);

        /// <summary>
        /// Unpair-and-switch and cancel-connection-switch are separate message types from a plain
        /// unpair request, so they reach separate callbacks.
        /// </summary>
        void ProtocolHandlerDidHandleMessageRequestToUnpairAndSwitch(
            ProtocolHandler handler, 
            MessageRequestToUnpairAndSwitch message, object context);

        void ProtocolHandlerDidHandleMessageCancelConnectionSwitch(
            ProtocolHandler handler, 
            MessageCancelConnectionSwitch message, object context);

        void ProtocolHandlerDidHandleMessageFeatureEnable(
            ProtocolHandler handler,
            MessageFeatureEnable message, object context);

        void ProtocolHandlerDidHandleMessageFeatureDisable(
            ProtocolHandler handler,
            MessageFeatureDisable message, object context);
    }
}
