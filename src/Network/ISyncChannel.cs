/*
 * One keyed state table that WorldSync carries on its own channel id: guests report contacts to the
 * master, the master broadcasts state, and a late joiner asks for a snapshot.
 */
using System.Collections.Generic;
using Photon.Realtime;

namespace DontTouchTheGround.Network;

internal interface ISyncChannel
{
    byte Id { get; }

    /// <summary>How many floats of state each key carries.</summary>
    int Stride { get; }

    /// <summary>True while this channel's keys can be matched, so messages can be applied.</summary>
    bool Ready { get; }

    /// <summary>On the master: a client's report, one value per key.</summary>
    void OnReport(Player sender, int[] keys, float[] data);

    /// <summary>On every client: state from the master, Stride floats per key.</summary>
    void OnState(int[] keys, float[] data);

    /// <summary>On the master: every key's current state, Stride floats per key.</summary>
    void GetSnapshot(List<int> keys, List<float> data);
}
