/*
 * Stand-in for the game's network objects. There is one peer, so a ZNetView delivers an RPC at
 * once to the handlers registered on it under that name, each with its own copy of a package as a
 * receiver would get it; IsOwner answers from Owned, which the host and the tests may set. ZPackage
 * really writes and reads its values in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    // The id this peer's calls carry.
    private const long LocalPeer = 1L;

    private readonly Dictionary<string, List<Action<long, object>>> m_handlers = new Dictionary<string, List<Action<long, object>>>();

    /// <summary>Stand-in only: whether this peer owns the object.</summary>
    public bool Owned = true;

    public bool IsValid() => this != null;

    public bool IsOwner() => Owned;

    public void Register<T>(string name, Action<long, T> f)
    {
        if (!m_handlers.TryGetValue(name, out List<Action<long, object>> handlers))
        {
            handlers = new List<Action<long, object>>();
            m_handlers[name] = handlers;
        }
        handlers.Add((sender, parameter) => f(sender, (T)parameter));
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_handlers.TryGetValue(method, out List<Action<long, object>> handlers))
        {
            return;
        }
        foreach (Action<long, object> handler in handlers.ToArray())
        {
            object parameter = parameters.Length > 0 ? parameters[0] : null;
            handler(LocalPeer, parameter is ZPackage package ? new ZPackage(package.GetArray()) : parameter);
        }
    }
}

public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    /// <summary>A package to read from the start of the given bytes.</summary>
    public ZPackage(byte[] data)
        : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int data) => m_writer.Write(data);

    public void Write(float data) => m_writer.Write(data);

    public void Write(bool data) => m_writer.Write(data);

    public void Write(byte data) => m_writer.Write(data);

    public void Write(Vector3 data)
    {
        m_writer.Write(data.x);
        m_writer.Write(data.y);
        m_writer.Write(data.z);
    }

    public int ReadInt() => m_reader.ReadInt32();

    public float ReadSingle() => m_reader.ReadSingle();

    public bool ReadBool() => m_reader.ReadBoolean();

    public byte ReadByte() => m_reader.ReadByte();

    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}
