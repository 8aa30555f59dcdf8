/*
 * Immutable holder for a session id, resource path and host name, each set once in the
 * constructor.
 */
namespace Elbenix.AirMount {
	public class RequestSession {
        public readonly string SessionId;
        public readonly string ResourcePath;
        public readonly string Hostname;

        public RequestSession(string sessionId, string resourcePath, string hostname){
			SessionId = sessionId;
			ResourcePath = resourcePath;
			Hostname = hostname;
        }
    }
}
