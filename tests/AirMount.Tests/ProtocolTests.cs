/*
 * Round-trips protocol messages through pairs of ProtocolHandler instances. A SendMessage call on
 * one handler hands bytes to its delegate, and those bytes are fed to a second handler's
 * ReceiveData, which must dispatch exactly one typed message. The Recorder delegate captures both
 * sides, so each test can inspect what was sent, what arrived and the context object passed
 * alongside. Other tests feed hand-written JSON bytes to ReceiveData or MessageDecoder to check
 * how decoding treats embedded requests, error objects, malformed fields and names that match no
 * message.
 */
using System.Collections.Generic;
using System.Text;
using Elbenix.AirMount.Core;
using Elbenix.Kit;
using Xunit;

namespace AirMount.Tests
{
	public class ProtocolTests
	{
		/// <summary>
		/// Device ids used as source and destination; the tests check that they come back unchanged
		/// in SourceId and DestinationId.
		/// </summary>
		const string Pc = "pc-id";
		const string Phone = "phone-id";

		[Fact]
		public void AmpRequestTravelsCompressedAndReachesTheRequestCallback()
		{
			// The content includes "second file" so a later assertion can check that this text
			// does not appear in the sent bytes as plain UTF-8.
			const string content = "[\"first file\",\"second file\"]";
			// The URL has a space and a query string, and the receiver must give back exactly this
			// string from RequestUrl.ToString().
			const string url = "amfs://phone/DCIM/IMG 0001.JPG?offset=1";
			var sender = new Recorder();
			var request = new AMPRequest { RequestType = AMPRequest.Type.Read, RequestUrl = new Url(url), Offset = 4096, Length = 65536 };
			// The last argument is a context object that the handler passes to
			// ProtocolHandlerSendData, which is how Recorder.Context becomes "to-phone".
			new ProtocolHandler(sender).SendMessageAMPRequest(Pc, Phone, content, request, "to-phone");

			Assert.Equal("to-phone", sender.Context);
			// Assert.Single also requires that the send produced exactly one byte array, and the
			// content must not be readable in it as UTF-8.
			Assert.DoesNotContain("second file", Encoding.UTF8.GetString(Assert.Single(sender.Sent)));

			var receiver = new Recorder();
			// Receiving uses a separate handler and a different context, so the dispatched context
			// must come from this call and not from the send.
			new ProtocolHandler(receiver).ReceiveData(sender.Sent[0], "from-pc");

			var got = Assert.IsType<MessageAMPRequest>(Assert.Single(receiver.Received));
			Assert.Equal("from-pc", receiver.Context);
			Assert.Equal(Pc, got.SourceId);
			Assert.Equal(Phone, got.DestinationId);
			Assert.Equal(content, got.Content);
			Assert.Equal(AMPRequest.Type.Read, got.RequestType);
			Assert.Equal(url, got.RequestUrl.ToString());
			// Offset and Length are read through got.Request, so the whole AMPRequest is rebuilt
			// on receipt, not only its type and URL.
			Assert.Equal(4096, got.Request.Offset);
			Assert.Equal(65536, got.Request.Length);
		}

		[Fact]
		public void FeatureEnableContentSurvivesCompression()
		{
			var sender = new Recorder();
			// A null context is accepted on both the sending and the receiving side.
			new ProtocolHandler(sender).SendMessageFeatureEnable(Phone, Pc, "[\"FeatureNoLimit\"]", null);

			var receiver = new Recorder();
			new ProtocolHandler(receiver).ReceiveData(Assert.Single(sender.Sent), null);

			var got = Assert.IsType<MessageFeatureEnable>(Assert.Single(receiver.Received));
			Assert.Equal("[\"FeatureNoLimit\"]", got.Content);
			Assert.Equal(Phone, got.SourceId);
		}

		[Fact]
		public void AmpResponseErrorSentByHandlerKeepsItsDescription()
		{
			var sender = new Recorder();
			var request = new AMPRequest { RequestType = AMPRequest.Type.Delete, RequestUrl = new Url("amfs://phone/DCIM/a.jpg") };
			// The error is built from JSON text holding a domain, a code and a description; only
			// the description is checked after the round trip.
			var error = new Error("{\"domain\":\"AMP\",\"code\":13,\"description\":\"Photo is locked\"}");
			new ProtocolHandler(sender).SendMessageAMPResponse(Phone, Pc, "{\"left\":1}", request, error, null);

			var receiver = new Recorder();
			new ProtocolHandler(receiver).ReceiveData(Assert.Single(sender.Sent), null);

			var got = Assert.IsType<MessageAMPResponse>(Assert.Single(receiver.Received));
			Assert.Equal("Photo is locked", got.Error.Description);
			Assert.Equal("{\"left\":1}", got.Content);
			Assert.Equal(AMPRequest.Type.Delete, got.Request.RequestType);
		}

		[Fact]
		public void AmpResponseErrorSentAsJsonObjectKeepsItsDescription()
		{
			// Here the request field is a JSON-encoded string and the error is a nested object,
			// and both forms must decode; with no content field, Content stays null.
			const string json = "{\"message\":\"AMPResponse\",\"srcid\":\"phone-id\",\"dstid\":\"pc-id\","
				+ "\"request\":\"{\\\"requestType\\\":1,\\\"requestURL\\\":\\\"amfs://phone/DCIM/\\\"}\","
				+ "\"error\":{\"domain\":\"AMP\",\"code\":2,\"description\":\"No such folder\"}}";
			var receiver = new Recorder();
			new ProtocolHandler(receiver).ReceiveData(Encoding.UTF8.GetBytes(json), null);

			var got = Assert.IsType<MessageAMPResponse>(Assert.Single(receiver.Received));
			Assert.Equal("No such folder", got.Error.Description);
			Assert.Equal("amfs://phone/DCIM/", got.Request.RequestUrl.ToString());
			Assert.Null(got.Content);
		}

		/// <summary>
		/// The inputs are text that is not JSON, a message name that no handler knows, and an
		/// object holding only a message name that matches no message type.
		/// </summary>
		[Theory]
		[InlineData("not json at all")]
		[InlineData("{\"message\":\"Teleport\",\"srcid\":\"phone-id\"}")]
		[InlineData("{\"message\":\"Decoder\"}")]
		public void BytesNamingNoMessageAreNotDispatched(string text)
		{
			var receiver = new Recorder();
			var handler = new ProtocolHandler(receiver);

			// ReceiveData returns nothing, so its only visible effect would be a dispatch;
			// DecodeJsonData is called directly on the same bytes to check its false result.
			handler.ReceiveData(Encoding.UTF8.GetBytes(text), null);
			Assert.False(new MessageDecoder(ProtocolMessage.PREFIX, handler).DecodeJsonData(Encoding.UTF8.GetBytes(text), null));

			Assert.Empty(receiver.Received);
		}

		[Fact]
		public void AcceptPairingCarriesThePairingRequestBack()
		{
			var pc = new Recorder();
			var phone = new Recorder();
			var pcHandler = new ProtocolHandler(pc);
			var phoneHandler = new ProtocolHandler(phone);

			// The version string travels in the pairing request and must come back intact inside
			// the acceptance.
			pcHandler.SendMessageRequestToPair(Pc, Phone, "1.3.9", null);
			phoneHandler.ReceiveData(Assert.Single(pc.Sent), null);
			var request = Assert.IsType<MessageRequestToPair>(Assert.Single(phone.Received));

			// The reply takes the received request object itself so that it can carry it back,
			// along with the feature list as a JSON array string.
			phoneHandler.SendMessageAcceptPairing(request, "[\"FeatureNoLimit\"]", null);
			pcHandler.ReceiveData(Assert.Single(phone.Sent), null);
			var accept = Assert.IsType<MessageAcceptPairing>(Assert.Single(pc.Received));

			Assert.Equal("[\"FeatureNoLimit\"]", accept.AvailableFeatures);
			// ForMessage holds the original request as a JSON string; decoding it with the same
			// prefix must yield the same GUID, ids and version, so the sender can match the
			// acceptance to its own request.
			var echoed = Assert.IsType<MessageRequestToPair>(MessageDecoder.MessageFromJsonString(accept.ForMessage, ProtocolMessage.PREFIX));
			Assert.Equal(request.GuidString, echoed.GuidString);
			Assert.Equal(Pc, echoed.SourceId);
			Assert.Equal(Phone, echoed.DestinationId);
			Assert.Equal("1.3.9", echoed.AppVersion);
		}

		[Fact]
		public void DecoderWithoutAPrefixFindsTheMessageClass()
		{
			var sender = new Recorder();
			new ProtocolHandler(sender).SendMessageRequestToPair(Pc, Phone, "1.3.9", null);
			var receiver = new Recorder();

			// A decoder built with a null prefix must still find MessageRequestToPair, dispatch it
			// and report success with true.
			Assert.True(new MessageDecoder(null, new ProtocolHandler(receiver)).DecodeJsonData(Assert.Single(sender.Sent), "from-pc"));

			Assert.Equal("1.3.9", Assert.IsType<MessageRequestToPair>(Assert.Single(receiver.Received)).AppVersion);
		}

		[Fact]
		public void AmpResponseWithAnUnreadableRequestArrivesWithADefaultRequest()
		{
			// The embedded request string breaks off mid-object and cannot be parsed, yet the
			// message must still be dispatched with a default request whose type is Create and
			// whose URL is null.
			const string json = "{\"message\":\"AMPResponse\",\"srcid\":\"phone-id\",\"dstid\":\"pc-id\",\"request\":\"{requestType:\"}";
			var receiver = new Recorder();
			new ProtocolHandler(receiver).ReceiveData(Encoding.UTF8.GetBytes(json), null);

			var got = Assert.IsType<MessageAMPResponse>(Assert.Single(receiver.Received));
			Assert.Equal(Phone, got.SourceId);
			Assert.Equal(AMPRequest.Type.Create, got.Request.RequestType);
			Assert.Null(got.Request.RequestUrl);
		}

		/// <summary>
		/// Keeps what the handler sends and every message it dispatches, with the last context.
		/// </summary>
		sealed class Recorder : IProtocolHandlerDelegate
		{
			public readonly List<byte[]> Sent = new List<byte[]>();
			public readonly List<ProtocolMessage> Received = new List<ProtocolMessage>();
			/// <summary>
			/// Both sends and dispatches set this field, so it holds whichever happened last; tests
			/// read it right after the call they care about.
			/// </summary>
			public object Context;

			/// <summary>
			/// Every dispatch callback goes through here, which records messages in arrival order
			/// and keeps the latest context.
			/// </summary>
			void Got(ProtocolMessage message, object context)
			{
				Received.Add(message);
				Context = context;
			}

			/// <summary>
			/// Each outgoing byte array is stored unchanged so that a test can feed it to another
			/// handler's ReceiveData.
			/// </summary>
			public void ProtocolHandlerSendData(ProtocolHandler h, byte[] data, object c) { Sent.Add(data); Context = c; }
			public void ProtocolHandlerDidHandleMessageReceiveComplete(ProtocolHandler h, MessageReceiveComplete m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageAck(ProtocolHandler h, MessageAck m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageRequestToTransfer(ProtocolHandler h, MessageRequestToTransfer m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageAcceptTransfer(ProtocolHandler h, MessageAcceptTransfer m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageRejectTransfer(ProtocolHandler h, MessageRejectTransfer m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageRequestToDisconnect(ProtocolHandler h, MessageRequestToDisconnect m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageRequestToPair(ProtocolHandler h, MessageRequestToPair m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageAcceptPairing(ProtocolHandler h, MessageAcceptPairing m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageRejectPairing(ProtocolHandler h, MessageRejectPairing m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageRequestToUnpair(ProtocolHandler h, MessageRequestToUnpair m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageReadyToBeMounted(ProtocolHandler h, MessageReadyToBeMounted m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageReadyToBeUnmounted(ProtocolHandler h, MessageReadyToBeUnmounted m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageAMPRequest(ProtocolHandler h, MessageAMPRequest m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageAMPResponse(ProtocolHandler h, MessageAMPResponse m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageAMPNotification(ProtocolHandler h, MessageAMPNotification m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageRequestDeviceProperty(ProtocolHandler h, MessageRequestDeviceProperty m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageDeviceProperty(ProtocolHandler h, MessageDeviceProperty m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageRequestToUnpairAndSwitch(ProtocolHandler h, MessageRequestToUnpairAndSwitch m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageCancelConnectionSwitch(ProtocolHandler h, MessageCancelConnectionSwitch m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageFeatureEnable(ProtocolHandler h, MessageFeatureEnable m, object c) => Got(m, c);
			public void ProtocolHandlerDidHandleMessageFeatureDisable(ProtocolHandler h, MessageFeatureDisable m, object c) => Got(m, c);
		}
	}
}
