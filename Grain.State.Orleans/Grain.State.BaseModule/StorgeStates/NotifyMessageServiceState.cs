/*
 * Pairs a numeric user id with a list of offline messages, initially null.
 */
using System.Collections.Generic;

namespace Grain.State.BaseModule.StorgeStates
{
    public class NotifyMessageServiceState
    {
        public long USERID { get; set; }

        public List<string> MSGListOfOffline { get; set; }
    }
}
