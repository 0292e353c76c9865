using System;
using System.Dynamic;

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Class to handle sending ANT messages sent received and parsed using the dynamic language runtime
    /// </summary>
    public static class DynamicAntMessaging
    {
        public static event EventHandler<DynamicAntMessageEventArgs> DynamicAntMessageEvent;

        public static void SendDynamicMessage(AntDevice sender, ExpandoObject obj)
        {
            // Copying the delegate first means a subscriber removed between the null check and the
            // call cannot cause a null invocation.
            var handler = DynamicAntMessageEvent;
            if (handler != null)
            {
                handler((object)sender, new DynamicAntMessageEventArgs(obj));
            }
        }
    }
}
