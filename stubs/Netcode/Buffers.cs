// Stand-in for Netcode's byte buffers (Unity.Netcode.FastBufferWriter/Reader) and
// Unity.Collections.Allocator: little-endian values in a byte array.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// Only Temp exists here, unlike Unity.Collections' Allocator with its other kinds; both
    /// buffers take it and ignore it, keeping their bytes in managed arrays instead of native
    /// memory.
    /// </summary>
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        readonly List<byte> _bytes;
        readonly int _max;

        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            _bytes = new List<byte>(size);
            _max = maxSize < 0 ? size : maxSize;
        }

        public byte[] ToArray() => _bytes.ToArray();
        /// <summary>
        /// Dispose frees nothing here, since the bytes live in a managed list; Netcode's writer
        /// releases its native memory here.
        /// </summary>
        public void Dispose() { }

        void Put(ReadOnlySpan<byte> b)
        {
            if (_bytes.Count + b.Length > _max) throw new OverflowException("Writing past the end of the buffer");
            foreach (var x in b) _bytes.Add(x);
        }

        public void WriteValueSafe(in byte v) => Put(new[] { v });
        public void WriteValueSafe(in bool v) => Put(new[] { (byte)(v ? 1 : 0) });
        public void WriteValueSafe(in short v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteInt16LittleEndian(s, v); Put(s); }
        public void WriteValueSafe(in int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); Put(s); }
        public void WriteValueSafe(in ulong v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(s, v); Put(s); }
        public void WriteValueSafe(in float v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteSingleLittleEndian(s, v); Put(s); }
        public void WriteValueSafe(in Vector3 v) { WriteValueSafe(v.x); WriteValueSafe(v.y); WriteValueSafe(v.z); }
    }

    public struct FastBufferReader
    {
        readonly byte[] _bytes;
        int _pos;

        public FastBufferReader(byte[] buffer, Collections.Allocator allocator, int length = -1, int offset = 0)
        {
            _bytes = new byte[length < 0 ? buffer.Length - offset : length];
            Array.Copy(buffer, offset, _bytes, 0, _bytes.Length);
            _pos = 0;
        }

        // Whether that many bytes are left to read.
        public bool TryBeginRead(int bytes) => _pos + bytes <= _bytes.Length;

        ReadOnlySpan<byte> Take(int n)
        {
            if (_pos + n > _bytes.Length) throw new OverflowException("Reading past the end of the buffer");
            var s = new ReadOnlySpan<byte>(_bytes, _pos, n); _pos += n; return s;
        }

        public void ReadValue(out byte v) => v = Take(1)[0];
        public void ReadValue(out bool v) => v = Take(1)[0] != 0;
        public void ReadValue(out short v) => v = BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public void ReadValue(out int v) => v = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public void ReadValue(out ulong v) => v = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public void ReadValue(out float v) => v = BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public void ReadValue(out Vector3 v) { ReadValue(out float x); ReadValue(out float y); ReadValue(out float z); v = new Vector3(x, y, z); }
    }
}
