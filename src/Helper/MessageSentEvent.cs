/*
 * Defines a Prism pub/sub event whose payload pairs a string key with a dictionary of values.
 */
using Prism.Events;

namespace ObroLio.Resources.Helper
{
    public class MessageSentEvent : PubSubEvent<KeyDictionary>
    {
    }

    public class KeyDictionary
    {
        public KeyDictionary(string key, Dictionary<string, object> value)
        {
            Key = key;
            Value = value ;
        }
        public string Key { get; set; }
        private Dictionary<string,object> _value;
        public Dictionary<string, object> Value 
        {
            // A null backing field yields a new empty dictionary on each read, so entries added to
            // it are lost.
            get { return _value==null? new Dictionary<string, object> () : _value; }
            set { _value = value; }
        }
    }
}
