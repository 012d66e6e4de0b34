using System;

namespace Signage_Launcher_PrisaNex
{
    /// <summary>遠隔操作（screen_commands）が Player に対して行う操作。</summary>
    public interface IPlayerControl
    {
        /// <summary>
        /// Operations remote commands run against the Player.
        /// </summary>
        void StartPlayer();
        void RestartPlayer();
        bool WaitForPlayerExit(TimeSpan timeout);
    }
}
