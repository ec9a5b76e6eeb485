/*
 * Preview status values, running from Idle through Pending and Computing to Succeeded or Failed.
 */
using TitanWorlds.Diagnostics;
using TitanWorlds.Models;

namespace TitanWorlds.Preview
{
    public enum PreviewStatus
    {
        Idle,       // No preview started
        Pending,    // Preview requested but not yet computing
        Computing,  // Background task is generating
        Succeeded,  // Result available
        Failed,     // Generation failed
    }

}
