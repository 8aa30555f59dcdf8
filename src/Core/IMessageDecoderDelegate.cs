/*
 * Declares the bool callback through which a MessageDecoder passes each parsed ProtocolMessage,
 * together with its context.
 */
namespace Elbenix.AirMount.Core {

    public interface IMessageDecoderDelegate {
        bool MessageDecoderParsedMessage(MessageDecoder decoder,
            ProtocolMessage message,
            object context);
    }
}
