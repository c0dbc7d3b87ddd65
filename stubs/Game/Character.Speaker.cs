// Stand-in for the game's character as the speaker uses it: its centre, its name, pushes (no
// physics here: a push moves it by one physics step of the force) and the afflictions' overloads
// with their effect flags.
using UnityEngine;

public partial class Character
{
    /// <summary>The middle of the body: the character's transform stands for it.</summary>
    public Vector3 Center => transform.position;
    public string characterName => photonView?.Owner?.NickName ?? name;

    public void AddForce(Vector3 force, float minRandomMultiplier = 1f, float maxRandomMultiplier = 1f)
    {
        transform.position += force * Random.Range(minRandomMultiplier, maxRandomMultiplier) * Time.fixedDeltaTime;
    }
}

public partial class CharacterAfflictions
{
    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC, bool playEffects = true, bool notify = true)
    {
        AddStatus(statusType, amount);
        return true;
    }

    public void SubtractStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool decreasedNaturally = false) =>
        currentStatuses[(int)statusType] = Mathf.Clamp01(currentStatuses[(int)statusType] - amount);
}
