using System;
using System.Collections.Generic;
using System.Linq;
using Elbenix.Kit;

namespace Elbenix.AirMount.Core
{
    /// <summary>
    /// A dispatcher which encodes/decodes messages and sends to/receives from the peer connection via delegation
    /// </summary>
    public class ProtocolHandler : IMessageDecoderDelegate
    {
        #region Constants

        /// <summary>
        /// Log lines add GetHashCode() so output from several handler instances can be told apart.
        /// </summary>
        private static NLog.Logger logger = NLog.LogManager.GetLogger(typeof(ProtocolHandler).Name);

        #endregion

        #region Instance Variables

        /// <summary>
        /// May be null. Received messages are then still decoded and counted as handled but reach
        /// no one. Outgoing messages are encoded and then dropped without a log line.
        /// </summary>
        private IProtocolHandlerDelegate handlerDelegate;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor with the delegate object assigned
        /// </summary>
        /// <param name="handlerDelegate">Assigned delegate object for message handling</param>
        public ProtocolHandler(IProtocolHandlerDelegate handlerDelegate)
        {
            // There is no null check here; see handlerDelegate for what null means. The delegate
            // is held for the whole lifetime of this handler.
            this.handlerDelegate = handlerDelegate;
        }

        #endregion

        #region Instance Methods

        #region Receive Data Method

        /// <summary>
        /// Method to receive and handle received data from peer connection
        /// </summary>
        /// <param name="data">The received data</param>
        /// <param name="context">The context of data receiving</param>
        public void ReceiveData(byte[] data, object context)
        {
            // A fresh decoder is built for every call, so nothing from one call carries into the
            // next. The decoder calls back into this handler through IMessageDecoderDelegate,
            // which ends in InvokeDelegateForMessage.
            MessageDecoder decoder = new MessageDecoder(ProtocolMessage.PREFIX, this);
            bool success = decoder.DecodeJsonData(data, context);
            // A failure is only logged. Nothing is sent back to the peer, and the caller gets no
            // return value to act on.
            if (!success)
            {
                logger.Warn("ProtocolHandler ({0}) FAILED to process received data", GetHashCode());
            }
        }

        #endregion

        #region Send Message Methods

        /// <summary>
        /// Method to send a complete message for a corresponding transfer set ID
        /// </summary>
        /// <param name="transferSetId">The assigned transfer set ID</param>
        /// <param name="error">String representing the error reason</param>
        /// <param name="context">The sending context</param>
        public void SendMessageReceiveComplete(string transferSetId, string error, object context)
        {
            SendMessage(new MessageReceiveComplete(transferSetId, error), context);
        }

        /// <summary>
        /// Method to send an acknowledging message for a corresponding protocol message
        /// </summary>
        /// <param name="forMessage">The protocol message that requires acknowledgement</param>
        /// <param name="context">The sending context</param>
        public void SendMessageAck(ProtocolMessage forMessage, object context)
        {
            SendMessage(new MessageAck(forMessage), context);
        }

        /// <summary>
        /// Method to send a message that requests transferring metadata for a file system change
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="senderName">The sender device name string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="transferSetId">The transfer set ID string</param>
        /// <param name="mixedUTI">A bool flag indicating whether the requested files contain multiple file types</param>
        /// <param name="thumbnails">An array of data for transmitting files' thumbnails</param>
        /// <param name="context">The sending context</param>
        public void SendMessageRequestToTransfer(string senderId, string senderName, string receiverId, string transferSetId, bool mixedUTI, List<byte[]> thumbnails, object context)
        {
            // The constructor takes no mixed-type flag, so it is set afterwards. It must be set
            // before SendMessage, because SendMessage encodes the message at once.
            MessageRequestToTransfer message = new MessageRequestToTransfer(senderId, senderName, receiverId, transferSetId, thumbnails);
            message.MixedUTI = mixedUTI;

            SendMessage(message, context);
        }

        /// <summary>
        /// Method to send a message that indicates the request to transfer metadata is accepted
        /// </summary>
        /// <param name="forMessage">The corresponding metadata transferring request</param>
        /// <param name="context">The sending context</param>
        public void SendMessageAcceptTransfer(MessageRequestToTransfer forMessage, object context)
        {
            // This changes the caller's request object: its thumbnails are gone after this call.
            // The reply is then built from the stripped request.
            forMessage.RemoveThumbnails();

            SendMessage(new MessageAcceptTransfer(forMessage), context);
        }

        /// <summary>
        /// Method to send a message that indicates the request to transfer metadata is rejected
        /// </summary>
        /// <param name="forMessage">The corresponding metadata transferring request</param>
        /// <param name="context">The sending context</param>
        public void SendMessageRejectTransfer(MessageRequestToTransfer forMessage, object context)
        {
            // As with accepting, the caller's request loses its thumbnails here even though the
            // transfer is refused.
            forMessage.RemoveThumbnails();

            SendMessage(new MessageRejectTransfer(forMessage), context);
        }

        /// <summary>
        /// Method to send a message that indicates the request to disconnect from a peer
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="context">The sending context</param>
        public void SendMessageRequestToDisconnect(string senderId, object context)
        {
            SendMessage(new MessageRequestToDisconnect(senderId, false), context);
        }

        /// <summary>
        /// Method to send a message that requests pairing with another device
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="appVersion">The application version string</param>
        /// <param name="context">The sending context</param>
        public void SendMessageRequestToPair(string senderId, string receiverId, string appVersion, object context)
        {
            SendMessage(new MessageRequestToPair(senderId, receiverId, appVersion), context);
        }

        /// <summary>
        /// Method to send a message indicating that the request to pair is accepted
        /// </summary>
        /// <param name="forMessage">The corresponding pairing request</param>
        /// <param name="availableFeatures">Protocol features the peer supports</param>
        /// <param name="context">The sending context</param>
        public void SendMessageAcceptPairing(MessageRequestToPair forMessage, string availableFeatures, object context)
        {
            SendMessage(new MessageAcceptPairing(forMessage, availableFeatures), context);
        }

        /// <summary>
        /// Method to send a message indicating that the request to pair is rejected
        /// </summary>
        /// <param name="forMessage">The corresponding pairing request</param>
        /// <param name="reason">The reason for the rejection</param>
        /// <param name="context">The sending context</param>
        public void SendMessageRejectPairing(MessageRequestToPair forMessage, string reason, object context)
        {
            SendMessage(new MessageRejectPairing(forMessage, reason), context);
        }

        /// <summary>
        /// Method to send a message that requests unpairing with another device
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="context">The sending context</param>
        public void SendMessageRequestToUnpair(string senderId, string receiverId, object context)
        {
            SendMessage(new MessageRequestToUnpair(senderId, receiverId), context);
        }

        /// <summary>
        /// Method to send a message indicating that the local peer is ready to be mounted
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="context">The sending context</param>
        public void SendMessageReadyToBeMounted(string senderId, string receiverId, object context)
        {
            SendMessage(new MessageReadyToBeMounted(senderId, receiverId), context);
        }

        /// <summary>
        /// Method to send a message indicating that the local file system is ready to be un-mounted
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="context">The sending context</param>
        public void SendMessageReadyToBeUnmounted(string senderId, string receiverId, object context)
        {
            SendMessage(new MessageReadyToBeUnmounted(senderId, receiverId), context);
        }

        /// <summary>
        /// Method to send a message that requests an AMP operation
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="content">The optional content string associated with the AMP request</param>
        /// <param name="request">The AMP request object</param>
        /// <param name="context">The sending context</param>
        public void SendMessageAMPRequest(string senderId, string receiverId, string content, AMPRequest request, object context)
        {
            SendMessage(new MessageAMPRequest(senderId, receiverId, content, request), context);
        }

        /// <summary>
        /// Method to send a message that acknowledges a corresponding AMP operation request
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="content">The optional content string associated with the AMP request</param>
        /// <param name="request">The AMP request object</param>
        /// <param name="error">The error object if there is a problem</param>
        /// <param name="context">The sending context</param>
        public void SendMessageAMPResponse(string senderId, string receiverId, string content, AMPRequest request, Error error, object context)
        {
            MessageAMPResponse message = new MessageAMPResponse(senderId, receiverId, content, request);
            // Error is assigned after construction and before SendMessage encodes. Setting it on
            // the message later would not reach the peer.
            message.Error = error;
            SendMessage(message, context);
        }

        /// <summary>
        /// Method to send an AMP notification about a resource status change
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="content">The optional content string about the notification</param>
        /// <param name="type">The notification type</param>
        /// <param name="logicalUrl">The logical url of the resource affected</param>
        /// <param name="error">The error object if there is a problem</param>
        /// <param name="context">The sending context</param>
        public void SendMessageAMPNotification(string senderId, string receiverId, string content, MessageAMPNotification.Type type, Url logicalUrl, Error error, object context)
        {
            MessageAMPNotification message = new MessageAMPNotification(senderId, receiverId, content, type, logicalUrl);
            // Same order as the AMP response: Error must be in place before SendMessage encodes
            // the message.
            message.Error = error;
            SendMessage(message, context);
        }

        /// <summary>
        /// Method to send a message requesting for device properties
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="context">The sending context</param>
        public void SendMessageRequestDeviceProperty(string senderId, string receiverId, object context)
        {
            SendMessage(new MessageRequestDeviceProperty(senderId, receiverId), context);
        }

        /// <summary>
        /// Method to send a message with properties of the device
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="totalStorageInBytes">The total storage space in bytes of the device</param>
        /// <param name="freeStorageInBytes">The free storage space in bytes of the device</param>
        /// <param name="context">The sending context</param>
        public void SendMessageDeviceProperty(string senderId, string receiverId, long totalStorageInBytes, long freeStorageInBytes, object context)
        {
            SendMessage(new MessageDeviceProperty(senderId, receiverId, totalStorageInBytes, freeStorageInBytes), context);
        }

        /// <summary>
        /// Method to send a message that requests unpairing and switch with another device
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="switchRequired">A bool flag indicating whether switching is required</param>
        /// <param name="context">The sending context</param>
        public void SendMessageRequestToUnpairAndSwitch(string senderId, string receiverId, bool switchRequired, object context)
        {
            SendMessage(new MessageRequestToUnpairAndSwitch(senderId, receiverId, switchRequired), context);
        }

        /// <summary>
        /// Method to send a message that cancels the connection switch
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="context">The sending context</param>
        public void SendMessageCancelConnectionSwitch(string senderId, string receiverId, object context)
        {
            SendMessage(new MessageCancelConnectionSwitch(senderId, receiverId), context);
        }

        /// <summary>
        /// Method to send a message that requests to enable a feature
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="content">The optional content string</param>
        /// <param name="context">The sending context</param>
        public void SendMessageFeatureEnable(string senderId, string receiverId, string content, object context)
        {
            SendMessage(new MessageFeatureEnable(senderId, receiverId, content), context);
        }

        /// <summary>
        /// Method to send a message that requests to disable a feature
        /// </summary>
        /// <param name="senderId">The sender identifier string</param>
        /// <param name="receiverId">The receiver identifier string</param>
        /// <param name="content">The optional content string</param>
        /// <param name="context">The sending context</param>
        public void SendMessageFeatureDisable(string senderId, string receiverId, string content, object context)
        {
            SendMessage(new MessageFeatureDisable(senderId, receiverId, content), context);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Method to invoke a delegate for a received protocol message
        /// </summary>
        /// <param name="message">The received protocol message</param>
        /// <param name="context">The receiving context</param>
        /// <returns>A bool flag indicating whether the received data can be handled</returns>
        protected virtual bool InvokeDelegateForMessage(ProtocolMessage message, object context)
        {
            // Starts true, so a recognised type with no delegate still counts as handled. Only the
            // final else reports false. Being protected virtual, a subclass can handle further
            // types and fall back to this method for the rest.
            bool success = true;

            // Types are tested top to bottom and the first match wins. If one message class
            // derives from another, the derived check has to come before the base. A new message
            // type needs a branch here and a matching callback on IProtocolHandlerDelegate, or it
            // ends in the else below.
            if (message is MessageAcceptTransfer)
            {
                MessageAcceptTransfer acceptTransferMessage = (MessageAcceptTransfer)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageAcceptTransfer(this, acceptTransferMessage, context);
                }
            }
            else if (message is MessageAMPResponse)
            {
                MessageAMPResponse ampResponseMessage = (MessageAMPResponse)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageAMPResponse(this, ampResponseMessage, context);
                }
            }
            else if (message is MessageAMPNotification)
            {
                MessageAMPNotification ampNotificationMessage = (MessageAMPNotification)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageAMPNotification(this, ampNotificationMessage, context);
                }
            }
            else if (message is MessageAck)
            {
                MessageAck ackMessage = (MessageAck)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageAck(this, ackMessage, context);
                }
            }
            else if (message is MessageReceiveComplete)
            {
                MessageReceiveComplete completeMessage = (MessageReceiveComplete)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageReceiveComplete(this, completeMessage, context);
                }
            }
            else if (message is MessageRejectTransfer)
            {
                MessageRejectTransfer rejectTransferMessage = (MessageRejectTransfer)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageRejectTransfer(this, rejectTransferMessage, context);
                }
            }
            else if (message is MessageRequestToDisconnect)
            {
                MessageRequestToDisconnect requestToDisconnectMessage = (MessageRequestToDisconnect)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageRequestToDisconnect(this, requestToDisconnectMessage, context);
                }
            }
            else if (message is MessageRequestToTransfer)
            {
                MessageRequestToTransfer requestToTransferMessage = (MessageRequestToTransfer)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageRequestToTransfer(this, requestToTransferMessage, context);
                }
            }
            else if (message is MessageRequestToPair)
            {
                MessageRequestToPair requestToPairMessage = (MessageRequestToPair)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageRequestToPair(this, requestToPairMessage, context);
                }
            }
            else if (message is MessageAcceptPairing)
            {
                MessageAcceptPairing acceptPairingMessage = (MessageAcceptPairing)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageAcceptPairing(this, acceptPairingMessage, context);
                }
            }
            else if (message is MessageRejectPairing)
            {
                MessageRejectPairing rejectPairingMessage = (MessageRejectPairing)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageRejectPairing(this, rejectPairingMessage, context);
                }
            }
            else if (message is MessageRequestToUnpair)
            {
                MessageRequestToUnpair requestToUnpairMessage = (MessageRequestToUnpair)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageRequestToUnpair(this, requestToUnpairMessage, context);
                }
            }
            else if (message is MessageReadyToBeMounted)
            {
                MessageReadyToBeMounted readyToBeMountedMessage = (MessageReadyToBeMounted)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageReadyToBeMounted(this, readyToBeMountedMessage, context);
                }
            }
            else if (message is MessageReadyToBeUnmounted)
            {
                MessageReadyToBeUnmounted readyToBeUnmountedMessage = (MessageReadyToBeUnmounted)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageReadyToBeUnmounted(this, readyToBeUnmountedMessage, context);
                }
            }
            else if (message is MessageAMPRequest)
            {
                MessageAMPRequest ampRequestMessage = (MessageAMPRequest)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageAMPRequest(this, ampRequestMessage, context);
                }
            }
            else if (message is MessageRequestToUnpairAndSwitch)
            {
                MessageRequestToUnpairAndSwitch requestToUnpairAndSwitchMessage = (MessageRequestToUnpairAndSwitch)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageRequestToUnpairAndSwitch(this, requestToUnpairAndSwitchMessage, context);
                }
            }
            else if (message is MessageCancelConnectionSwitch)
            {
                MessageCancelConnectionSwitch cancelConnectionSwitchMessage = (MessageCancelConnectionSwitch)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageCancelConnectionSwitch(this, cancelConnectionSwitchMessage, context);
                }
            }
            else if (message is MessageDeviceProperty)
            {
                MessageDeviceProperty devicePropertyMessage = (MessageDeviceProperty)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageDeviceProperty(this, devicePropertyMessage, context);
                }
            }
            else if (message is MessageRequestDeviceProperty)
            {
                MessageRequestDeviceProperty requestDevicePropertyMessage = (MessageRequestDeviceProperty)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageRequestDeviceProperty(this, requestDevicePropertyMessage, context);
                }
            }
            else if (message is MessageFeatureEnable)
            {
                MessageFeatureEnable featureEnableMessage = (MessageFeatureEnable)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageFeatureEnable(this, featureEnableMessage, context);
                }
            }
            else if (message is MessageFeatureDisable)
            {
                MessageFeatureDisable featureDisableMessage = (MessageFeatureDisable)message;
                if (handlerDelegate != null)
                {
                    handlerDelegate.ProtocolHandlerDidHandleMessageFeatureDisable(this, featureDisableMessage, context);
                }
            }
            else
            {
                // The false returned here goes back to the decoder, which makes ReceiveData log
                // its own failure warning as well.
                logger.Warn("ProtocolHandler ({0}) is unable to handle message ({1})", GetHashCode(), message.Message);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Method to encode and send a protocol message
        /// </summary>
        /// <param name="message">The protocol message to be sent</param>
        /// <param name="context">The sending context</param>
        private void SendMessage(ProtocolMessage message, object context)
        {
            // Encoding happens exactly once, right before hand-off. Changes made to the message
            // object after this call do not reach the peer.
            byte[] data = message.EncodeToJsonData();
            // A null result is skipped with a warning. The caller of the public Send method is not
            // told.
            if (data == null)
            {
                logger.Warn("ProtocolHandler ({0}) SKIPPED sending message ({1}) as it is unable to encode the message to JSON", GetHashCode(), message.Message);
            }
            else if (handlerDelegate != null)
            {
                // This class owns no connection. The context is passed through untouched so the
                // delegate can choose where the bytes go.
                handlerDelegate.ProtocolHandlerSendData(this, data, context);
            }
        }

        /// <summary>
        /// Method implemented from IMessageDecoderDelegate for invoking a delegate for a received protocol message
        /// </summary>
        /// <param name="decoder">The evoking message decoder</param>
        /// <param name="message">The received protocol message</param>
        /// <param name="context">The receiving context</param>
        /// <returns>A bool flag indicating whether the received data can be handled</returns>
        bool IMessageDecoderDelegate.MessageDecoderParsedMessage(MessageDecoder decoder, ProtocolMessage message, object context)
        {
            // An explicit interface implementation, so it is not part of ProtocolHandler's public
            // surface. The decoder reaches it only through the interface.
            return InvokeDelegateForMessage(message, context);
        }

        #endregion

        #endregion
    }
}
