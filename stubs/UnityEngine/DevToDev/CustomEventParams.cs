// Stand-in for the DevToDev analytics SDK (DevToDev): CustomEventParams, the named values of a custom event.
using System.Collections.Generic;

namespace DevToDev
{
    public class CustomEventParams
    {
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public void AddParam(string key, int value)
        {
            Values[key] = value;
        }

        public void AddParam(string key, long value)
        {
            Values[key] = value;
        }

        public void AddParam(string key, double value)
        {
            Values[key] = value;
        }

        public void AddParam(string key, string value)
        {
            Values[key] = value;
        }
    }
}
