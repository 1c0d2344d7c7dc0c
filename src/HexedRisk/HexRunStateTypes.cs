/*
 * Holds the small types the hex run state works with: two components that change a transform's
 * scale and put the saved scale back when destroyed, three immutable records that pair a value
 * with an end time, and the network messages that carry hex state between peers. Each message
 * writes a GameObject reference and its values in a fixed order and reads them back in that same
 * order. On arrival it looks up a CharacterMaster or CharacterBody on that object and hands the
 * values to HexRunState or Plugin.Instance, and it drops the message when the object or the
 * component is not found. SelectHexMessage alone acts only where a server is active.
 */
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;

namespace HexedRisk;

/// <summary>
/// Multiplies the scale by 2.5 once, in Awake, starting from whatever scale the object has then, so
/// a drone at scale 1 shows 2.5; destroying the component puts the saved scale back.
/// </summary>
internal sealed class MinionScaleMarker : MonoBehaviour
{
    private Vector3 _originalScale;

    private void Awake()
    {
        _originalScale = transform.localScale;
        transform.localScale = _originalScale * 2.5f;
    }

    private void OnDestroy()
    {
        // The restore runs only while the transform still exists.
        if (transform != null)
            transform.localScale = _originalScale;
    }
}

/// <summary>
/// Records the scale once, in Awake, and every SetScale works from that saved value, so multipliers
/// replace each other instead of compounding: SetScale(1.5f) followed by SetScale(1.2f) leaves 1.2
/// times the original, not 1.8.
/// </summary>
internal sealed class PlayerScaleMarker : MonoBehaviour
{
    private Vector3 _originalScale;

    private void Awake()
    {
        _originalScale = transform.localScale;
    }

    internal void SetScale(float multiplier)
    {
        transform.localScale = _originalScale * multiplier;
    }

    private void OnDestroy()
    {
        if (transform != null)
            transform.localScale = _originalScale;
    }
}

/// <summary>
/// Immutable, so a change in stacks or end time means storing a new value in place of the old one;
/// TriggerWindow and ToothProgress work the same way.
/// </summary>
internal readonly struct TimedStackState
{
    internal int Stacks { get; }
    internal float EndTime { get; }

    internal TimedStackState(int stacks, float endTime)
    {
        Stacks = stacks;
        EndTime = endTime;
    }
}

internal readonly struct TriggerWindow
{
    internal int Count { get; }
    internal float EndTime { get; }

    internal TriggerWindow(int count, float endTime)
    {
        Count = count;
        EndTime = endTime;
    }
}

internal readonly struct ToothProgress
{
    internal float Damage { get; }
    internal float EndTime { get; }
    internal bool Awarded { get; }

    internal ToothProgress(float damage, float endTime, bool awarded)
    {
        Damage = damage;
        EndTime = endTime;
        Awarded = awarded;
    }
}

/// <summary>
/// Carries every hex stack count of one master in a single message, and the receiver passes the
/// full list to HexRunState.Replace.
/// </summary>
internal sealed class HexStateMessage : INetMessage, ISerializableObject
{
    private GameObject _masterObject;
    private readonly List<KeyValuePair<HexId, int>> _values = new();

    /// <summary>
    /// The empty constructor leaves the fields unset; Deserialize fills them in on the receiving
    /// side.
    /// </summary>
    public HexStateMessage()
    {
    }

    internal HexStateMessage(GameObject masterObject, IEnumerable<KeyValuePair<HexId, int>> values)
    {
        _masterObject = masterObject;
        _values.AddRange(values);
    }

    public void Serialize(NetworkWriter writer)
    {
        writer.Write(_masterObject);
        // The count and each id go out as single bytes and each stack count as a 32-bit int;
        // Deserialize must read the same widths in the same order, or every later field shifts.
        writer.Write((byte)_values.Count);
        foreach (var pair in _values)
        {
            writer.Write((byte)pair.Key);
            writer.Write(pair.Value);
        }
    }

    public void Deserialize(NetworkReader reader)
    {
        _masterObject = reader.ReadGameObject();
        // Clears first, so reading into an instance that already holds values does not append to
        // them.
        _values.Clear();
        var count = reader.ReadByte();
        for (var i = 0; i < count; i++)
            _values.Add(new KeyValuePair<HexId, int>((HexId)reader.ReadByte(), reader.ReadInt32()));
    }

    public void OnReceived()
    {
        // A null object, or one without a CharacterMaster, ends the message here.
        var master = _masterObject != null ? _masterObject.GetComponent<RoR2.CharacterMaster>() : null;
        if (master != null)
            HexRunState.Replace(master, _values);
    }
}

internal sealed class OpenHexPickerMessage : INetMessage, ISerializableObject
{
    private GameObject _masterObject;
    private int _rerolls;

    public OpenHexPickerMessage()
    {
    }

    internal OpenHexPickerMessage(GameObject masterObject, int rerolls)
    {
        _masterObject = masterObject;
        _rerolls = rerolls;
    }

    public void Serialize(NetworkWriter writer)
    {
        writer.Write(_masterObject);
        writer.Write(_rerolls);
    }

    public void Deserialize(NetworkReader reader)
    {
        _masterObject = reader.ReadGameObject();
        _rerolls = reader.ReadInt32();
    }

    public void OnReceived()
    {
        var master = _masterObject != null ? _masterObject.GetComponent<RoR2.CharacterMaster>() : null;
        // Opens the picker on the peer that receives the message, with the number of rerolls left.
        if (master != null)
            Plugin.Instance.OpenPicker(master, _rerolls);
    }
}

internal sealed class SelectHexMessage : INetMessage, ISerializableObject
{
    private GameObject _masterObject;
    private HexId _hexId;

    public SelectHexMessage()
    {
    }

    internal SelectHexMessage(GameObject masterObject, HexId hexId)
    {
        _masterObject = masterObject;
        _hexId = hexId;
    }

    public void Serialize(NetworkWriter writer)
    {
        writer.Write(_masterObject);
        writer.Write((byte)_hexId);
    }

    public void Deserialize(NetworkReader reader)
    {
        _masterObject = reader.ReadGameObject();
        _hexId = (HexId)reader.ReadByte();
    }

    public void OnReceived()
    {
        // Selection is decided on the server: a peer without an active server ignores the message,
        // and the client test checks this by switching NetworkServer.active off.
        if (!NetworkServer.active)
            return;
        var master = _masterObject != null ? _masterObject.GetComponent<RoR2.CharacterMaster>() : null;
        if (master != null)
            Plugin.Instance.SelectHex(master, _hexId);
    }
}

internal sealed class GetExcitedMessage : INetMessage, ISerializableObject
{
    private GameObject _bodyObject;
    private float _duration;

    public GetExcitedMessage()
    {
    }

    internal GetExcitedMessage(GameObject bodyObject, float duration)
    {
        _bodyObject = bodyObject;
        _duration = duration;
    }

    public void Serialize(NetworkWriter writer)
    {
        writer.Write(_bodyObject);
        writer.Write(_duration);
    }

    public void Deserialize(NetworkReader reader)
    {
        _bodyObject = reader.ReadGameObject();
        _duration = reader.ReadSingle();
    }

    public void OnReceived()
    {
        var body = _bodyObject != null ? _bodyObject.GetComponent<RoR2.CharacterBody>() : null;
        // Applies the speed effect on the receiving peer for the duration that was sent.
        if (body != null)
            HexRunState.ActivateGetExcited(body, _duration);
    }
}

internal sealed class TapDancerMessage : INetMessage, ISerializableObject
{
    private GameObject _bodyObject;
    private int _stacks;
    private float _duration;

    public TapDancerMessage()
    {
    }

    internal TapDancerMessage(GameObject bodyObject, int stacks, float duration)
    {
        _bodyObject = bodyObject;
        _stacks = stacks;
        _duration = duration;
    }

    public void Serialize(NetworkWriter writer)
    {
        writer.Write(_bodyObject);
        writer.Write(_stacks);
        writer.Write(_duration);
    }

    public void Deserialize(NetworkReader reader)
    {
        _bodyObject = reader.ReadGameObject();
        _stacks = reader.ReadInt32();
        _duration = reader.ReadSingle();
    }

    public void OnReceived()
    {
        var body = _bodyObject != null ? _bodyObject.GetComponent<RoR2.CharacterBody>() : null;
        if (body != null)
            HexRunState.ActivateTapDancer(body, _stacks, _duration);
    }
}

/// <summary>
/// Sends the new stack count rather than a change, so a repeated or late message sets the same
/// value again; TankEngineMessage works the same way.
/// </summary>
internal sealed class ShrinkEngineMessage : INetMessage, ISerializableObject
{
    private GameObject _masterObject;
    private int _stacks;

    public ShrinkEngineMessage()
    {
    }

    internal ShrinkEngineMessage(GameObject masterObject, int stacks)
    {
        _masterObject = masterObject;
        _stacks = stacks;
    }

    public void Serialize(NetworkWriter writer)
    {
        writer.Write(_masterObject);
        writer.Write(_stacks);
    }

    public void Deserialize(NetworkReader reader)
    {
        _masterObject = reader.ReadGameObject();
        _stacks = reader.ReadInt32();
    }

    public void OnReceived()
    {
        var master = _masterObject != null ? _masterObject.GetComponent<RoR2.CharacterMaster>() : null;
        if (master != null)
            HexRunState.SetShrinkEngineStacks(master, _stacks);
    }
}

internal sealed class TankEngineMessage : INetMessage, ISerializableObject
{
    private GameObject _masterObject;
    private int _stacks;

    public TankEngineMessage()
    {
    }

    internal TankEngineMessage(GameObject masterObject, int stacks)
    {
        _masterObject = masterObject;
        _stacks = stacks;
    }

    public void Serialize(NetworkWriter writer)
    {
        writer.Write(_masterObject);
        writer.Write(_stacks);
    }

    public void Deserialize(NetworkReader reader)
    {
        _masterObject = reader.ReadGameObject();
        _stacks = reader.ReadInt32();
    }

    public void OnReceived()
    {
        var master = _masterObject != null ? _masterObject.GetComponent<RoR2.CharacterMaster>() : null;
        if (master != null)
            HexRunState.SetTankEngineStacks(master, _stacks);
    }
}
