/*
 * Plain data holder with no logic; unset fields stay false, zero or Vector3.zero.
 */
using UnityEngine;

namespace sPEAKer.Scripts;

public class ObserverRecoveryData
{
    public bool Exists;
    public bool IsPocketed;
    public int ViewID;
    public Vector3 Position;
    public int ItemState;
}
