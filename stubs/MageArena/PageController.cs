/*
 * Stand-in for the game's own classes (Assembly-CSharp), not the game: a spell page. The caster's
 * client sends the cast to the server (CastSpellServer), the server sends it on to every client
 * that sees the page, and each client spawns the spell there (CastSpellObs). The RpcReader methods
 * are the ones FishNet's code generation names this way.
 */
using System.Runtime.CompilerServices;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Serializing;
using FishNet.Transporting;
using UnityEngine;

public class PageController : NetworkBehaviour
{
    private const uint CastServerHash = 0, CastObsHash = 1;

    public GameObject spellprefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        RegisterServerRpc(CastServerHash, RpcReader___Server_CastSpellServer_2817316950);
        RegisterObserversRpc(CastObsHash, RpcReader___Observers_CastSpellObs_1417542398);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CastSpellServer(GameObject ownerobj, Vector3 spawnpos, Vector3 viewDirectionVector, int level)
    {
        SendServerRpc(CastServerHash, Cast(ownerobj, spawnpos, viewDirectionVector, level), Channel.Reliable);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcReader___Server_CastSpellServer_2817316950(PooledReader reader, Channel channel, NetworkConnection conn)
    {
        SendObserversRpc(CastObsHash, Cast(reader.ReadGameObject(), reader.ReadVector3(), reader.ReadVector3(), reader.ReadInt32()), channel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcReader___Observers_CastSpellObs_1417542398(PooledReader reader, Channel channel)
    {
        CastSpellObs(reader.ReadGameObject(), reader.ReadVector3(), reader.ReadVector3(), reader.ReadInt32());
    }

    /// <summary>The game's own spells: a copy of the prefab where the caster aimed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CastSpellObs(GameObject ownerobj, Vector3 spawnpos, Vector3 viewDirectionVector, int level)
    {
        new GameObject(spellprefab.name + " (cast)");
    }

    private static PooledWriter Cast(GameObject ownerobj, Vector3 spawnpos, Vector3 viewDirectionVector, int level)
    {
        PooledWriter writer = new PooledWriter();
        writer.WriteGameObject(ownerobj);
        writer.WriteVector3(spawnpos);
        writer.WriteVector3(viewDirectionVector);
        writer.WriteInt32(level);
        return writer;
    }
}
