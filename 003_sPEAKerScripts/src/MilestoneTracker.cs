using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace sPEAKer.Scripts
{
    /// <summary>
    /// Records the speaker's milestones for this session. Each is recorded the first time it is
    /// reached and logged then; reaching it again changes nothing.
    /// </summary>
    public class MilestoneTracker
    {
        public static MilestoneTracker Instance { get; } = new MilestoneTracker();

        private readonly HashSet<string> _unlocked = new HashSet<string>();

        public void UnlockMyWay() => Unlock();
        public void UnlockPower() => Unlock();
        public void UnlockHush() => Unlock();
        public void UnlockOneMoreTime() => Unlock();
        public void UnlockThankUNext() => Unlock();
        public void UnlockGenesis() => Unlock();
        public void UnlockSingItBack() => Unlock();
        public void UnlockEnjoyTheSilence() => Unlock();
        public void UnlockWindowlicker() => Unlock();
        public void UnlockBornSlippy() => Unlock();
        public void UnlockGetLucky() => Unlock();
        public void UnlockNoSurprises() => Unlock();

        /// <summary>
        /// The milestone is named after the calling method, without its "Unlock" prefix.
        /// </summary>
        private void Unlock([CallerMemberName] string caller = "")
        {
            string milestone = caller.Substring("Unlock".Length);
            if (_unlocked.Add(milestone))
            {
                Plugin.Log($"[MilestoneTracker] Milestone unlocked: {milestone}", "info");
            }
        }
    }
}
