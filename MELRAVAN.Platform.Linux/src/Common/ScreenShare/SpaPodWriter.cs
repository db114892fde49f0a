using System;
using System.Collections.Generic;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare;

/// <summary>
/// Builder for SPA POD structures laid out in the format <c>spa/pod/pod.h</c> describes.
///
/// Every POD is a 32-bit size and a 32-bit type followed by a body padded to an eight byte
/// boundary. Objects carry an object type and an object id; properties are a 32-bit key, a
/// 32-bit flags word and then a POD of the value itself.
/// </summary>
internal sealed class SpaPodWriter
{
    /// <summary>
    /// Bytes are written little-endian, four at a time, and the buffer only grows until ToArray.
    /// </summary>
    private readonly List<byte> _bytes = new();

    /// <summary>
    /// SPA type ids; they have to match the reader's numbering or the POD is rejected.
    /// </summary>
    internal const uint TypeId = 3;
    internal const uint TypeInt = 4;
    internal const uint TypeRectangle = 10;
    internal const uint TypeFraction = 11;
    internal const uint TypeObject = 15;
    internal const uint TypeChoice = 19;

    /// <summary>
    /// Choice kinds, written into the choice body ahead of its values.
    /// </summary>
    internal const uint ChoiceNone = 0;
    internal const uint ChoiceRange = 1;
    internal const uint ChoiceEnum = 3;
    internal const uint ChoiceFlags = 4;

    internal int Length => _bytes.Count;

    internal byte[] ToArray() => _bytes.ToArray();

    /// <summary>
    /// Writes an object header and returns its offset. <see cref="EndObject"/> patches the size
    /// field once the body is out; SPA sizes exclude the eight byte header.
    /// </summary>
    internal int BeginObject(uint objectType, uint objectId)
    {
        var sizeOffset = _bytes.Count;
        // Object bodies are multiples of eight already, so this size needs no padding after it.
        WriteUInt32(0); // size, patched in EndObject
        WriteUInt32(TypeObject);
        WriteUInt32(objectType);
        WriteUInt32(objectId);
        return sizeOffset;
    }

    internal void EndObject(int sizeOffset)
    {
        // Example: header at 0 and 56 bytes written gives a body size of 48.
        var bodySize = _bytes.Count - sizeOffset - 8;
        PatchUInt32(sizeOffset, (uint)bodySize);
    }

    internal void PropId(uint key, uint value)
    {
        WriteProp(key);
        WritePod(TypeId, w => w.WriteUInt32(value));
    }

    internal void PropInt(uint key, int value)
    {
        WriteProp(key);
        WritePod(TypeInt, w => w.WriteUInt32((uint)value));
    }

    internal void PropChoiceId(uint key, uint choiceType, params uint[] values)
        => PropChoice(key, choiceType, TypeId, sizeof(uint), values, (w, v) => w.WriteUInt32(v));

    internal void PropChoiceInt(uint key, uint choiceType, params int[] values)
        => PropChoice(key, choiceType, TypeInt, sizeof(int), values, (w, v) => w.WriteUInt32((uint)v));

    internal void PropChoiceRectangle(uint key, uint choiceType, params (uint Width, uint Height)[] values)
        => PropChoice(key, choiceType, TypeRectangle, 2 * sizeof(uint), values, (w, v) =>
        {
            w.WriteUInt32(v.Width);
            w.WriteUInt32(v.Height);
        });

    internal void PropChoiceFraction(uint key, uint choiceType, params (uint Num, uint Denom)[] values)
        => PropChoice(key, choiceType, TypeFraction, 2 * sizeof(uint), values, (w, v) =>
        {
            w.WriteUInt32(v.Num);
            w.WriteUInt32(v.Denom);
        });

    /// <summary>
    /// The first value is the default; a range then adds its minimum and maximum, and an enum lists
    /// the alternatives.
    /// </summary>
    private void PropChoice<T>(
        uint key, uint choiceType, uint childType, int childSize, T[] values, Action<SpaPodWriter, T> writeValue)
    {
        if (values.Length == 0)
        {
            // Without a default the choice would have no value at all.
            throw new ArgumentException("a choice needs at least its default value", nameof(values));
        }

        WriteProp(key);
        var podOffset = _bytes.Count;
        WriteUInt32(0); // POD size, patched below
        WriteUInt32(TypeChoice);
        WriteUInt32(choiceType);
        WriteUInt32(0); // flags
        // Every child shares one size and type, so the values follow packed with no per-value
        // header.
        WriteUInt32((uint)childSize);
        WriteUInt32(childType);
        foreach (var value in values)
        {
            writeValue(this, value);
        }

        // The size is taken before padding, so the padding bytes are never counted in it.
        PatchUInt32(podOffset, (uint)(_bytes.Count - podOffset - 8));
        Pad();
    }

    private void WriteProp(uint key)
    {
        WriteUInt32(key);
        WriteUInt32(0); // flags
    }

    private void WritePod(uint type, Action<SpaPodWriter> writeBody)
    {
        var podOffset = _bytes.Count;
        WriteUInt32(0); // patched below
        WriteUInt32(type);
        writeBody(this);
        // An int POD has a 4-byte body, reported as size 4 and then padded with 4 zero bytes.
        PatchUInt32(podOffset, (uint)(_bytes.Count - podOffset - 8));
        Pad();
    }

    private void Pad()
    {
        while (_bytes.Count % 8 != 0)
        {
            _bytes.Add(0);
        }
    }

    private void WriteUInt32(uint value)
    {
        _bytes.Add((byte)value);
        _bytes.Add((byte)(value >> 8));
        _bytes.Add((byte)(value >> 16));
        _bytes.Add((byte)(value >> 24));
    }

    private void PatchUInt32(int offset, uint value)
    {
        _bytes[offset] = (byte)value;
        _bytes[offset + 1] = (byte)(value >> 8);
        _bytes[offset + 2] = (byte)(value >> 16);
        _bytes[offset + 3] = (byte)(value >> 24);
    }
}
