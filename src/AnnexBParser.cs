/*
 * Buffers pushed bytes, finds 00 00 01 start codes and cuts the stream into NAL units with the
 * start code and trailing zero bytes removed. Once a NAL's first two bytes are buffered, its type
 * decides whether the pending access unit is emitted. When the NAL ends, slice NALs (types 1 and
 * 5) join the pending unit, and types 7 and 8 go straight to OnParameterSet. Flush emits the last
 * NAL and access unit.
 */
using System;
using System.Collections.Generic;

namespace PadWin
{
    /// <summary>Splits an Annex-B byte stream into NAL units and groups them into access units.</summary>
    public sealed class AnnexBParser
    {
        public Action<byte[]> OnParameterSet;            // SPS (7) / PPS (8)
        public Action<List<byte[]>, bool> OnAccessUnit;  // list of NAL bytes (no start codes), contains IDR

        private byte[] _buf = new byte[1 << 20];
        private int _len, _scan;            // bytes buffered; resume position for start-code search
        private int _nalStart = -1;         // start of the NAL currently being accumulated
        private bool _nalBegun;             // header byte already examined
        private readonly List<byte[]> _au = new();
        private bool _auKey;

        public void Push(ReadOnlySpan<byte> data)
        {
            if (_len + data.Length > _buf.Length)
                Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + data.Length));
            data.CopyTo(_buf.AsSpan(_len));
            _len += data.Length;
            int i = _scan;
            while (i + 2 < _len)
            {
                // A third byte above 1 rules out a start code beginning at i, i+1 or i+2, so three
                // bytes are skipped at once.
                if (_buf[i + 2] > 1) { i += 3; continue; }
                if (_buf[i] == 0 && _buf[i + 1] == 0 && _buf[i + 2] == 1)
                {
                    if (_nalStart >= 0) EndNal(i);
                    _nalStart = i + 3;
                    _nalBegun = false;
                    i += 3;
                }
                else i++;
            }
            // The scan stops up to two bytes short of the end, so a start code split across two
            // pushes is still found next time.
            _scan = i;
            if (_nalStart >= 0 && !_nalBegun && _len - _nalStart >= 2) BeginNal();
            // Bytes before the current NAL, or before the scan position if no NAL is open, are
            // dropped, and every index shifts down by keep.
            int keep = (_nalStart >= 0) ? _nalStart : _scan;
            if (keep > 0)
            {
                Buffer.BlockCopy(_buf, keep, _buf, 0, _len - keep);
                _len -= keep; _scan -= keep;
                if (_nalStart >= 0) _nalStart -= keep;
            }
        }

        public void Flush()
        {
            if (_nalStart >= 0) EndNal(_len);
            _nalStart = -1;
            _len = _scan = 0;
            EndAccessUnit();
        }

        private void BeginNal()
        {
            _nalBegun = true;
            switch (_buf[_nalStart] & 0x1F)
            {
                case 1 or 5:
                    // A set top bit means first_mb_in_slice is 0 (Exp-Golomb code 1), so this
                    // slice starts a new picture.
                    if (_len - _nalStart >= 2 && (_buf[_nalStart + 1] & 0x80) != 0) EndAccessUnit();
                    break;
                case 6 or 7 or 8 or 9 or 10 or 11: EndAccessUnit(); break;
            }
        }

        private void EndNal(int end)
        {
            while (end > _nalStart && _buf[end - 1] == 0) end--; // trailing_zero_8bits
            if (end <= _nalStart) return;
            if (!_nalBegun) BeginNal();
            byte[] nal = _buf.AsSpan(_nalStart, end - _nalStart).ToArray();
            int type = nal[0] & 0x1F;
            switch (type)
            {
                case 1 or 5:
                    _au.Add(nal);
                    if (type == 5) _auKey = true;
                    break;
                case 7 or 8:
                    // Handler exceptions are swallowed so parsing continues.
                    try { OnParameterSet?.Invoke(nal); } catch { }
                    break;
            }
        }

        private void EndAccessUnit()
        {
            if (_au.Count == 0) return;
            // A copy is sent because _au is cleared and reused.
            var toSend = new List<byte[]>(_au);
            bool key = _auKey;
            _au.Clear();
            _auKey = false;
            try { OnAccessUnit?.Invoke(toSend, key); } catch { }
        }
    }
}
