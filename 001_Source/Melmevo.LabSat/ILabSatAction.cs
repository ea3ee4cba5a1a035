/*
 * Contract for a running replay or recording that callers start, pause and stop, with its outcome
 * reported through Completed, through the Error and ErrorMessage pair, or through Exception.
 */
using System;

namespace Melmevo.LabSat
{
    /// <summary>
    /// A replay or a recording running on a LabSat.
    /// </summary>
    public interface ILabSatAction
    {
        event EventHandler Completed;

        bool IsAlive { get; }

        bool Paused { get; }

        LabSatMode Mode { get; }

        Exception Exception { get; }

        bool Error { get; }

        string ErrorMessage { get; }

        ChannelMode ChannelMode { get; set; }

        bool ChannelAEnabled { get; set; }

        bool ChannelBEnabled { get; set; }

        void Start();

        void Stop();

        void Pause();
    }
}
