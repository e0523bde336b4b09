/*
 * Keeps one process-wide list of collections that register through Subscribe and leave through
 * Unsubscribe. The private constructor makes Instance the only object of this class.
 */
using System.Collections;
using System.Collections.Generic;

namespace ClientServerCommon {
    /// <summary>
    /// The one handler that collections subscribe to while they live.
    /// </summary>
    public class ClientXmlHandler {
        static readonly ClientXmlHandler _instance = new ClientXmlHandler();

        /// <summary>
        /// Duplicates are kept, and each Unsubscribe call removes only one occurrence.
        /// </summary>
        readonly List<IEnumerable> _subscribers = new List<IEnumerable>();

        ClientXmlHandler() {
        }

        public static ClientXmlHandler Instance {
            get { return _instance; }
        }

        public void Subscribe(IEnumerable collection) {
            _subscribers.Add(collection);
        }

        public void Unsubscribe(IEnumerable collection) {
            _subscribers.Remove(collection);
        }
    }
}
