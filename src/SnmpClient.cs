/*
 * Sends one SNMPv1 GetRequest for a single OID to UDP port 161 with community "public" and returns
 * the first value in the reply as a string, or null on timeout, cancellation or a reply it cannot
 * read. BuildGetRequest assembles the message as nested BER tag-length-value blocks through Tlv,
 * EncodeLength, EncodeInteger, EncodeOid and Concat. ParseFirstValue walks the reply with ReadTlv
 * and SkipTlv and hands the value bytes to a decoder chosen by tag. No state is kept between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Bridevel.NetworkPrinterScanner
{
    internal static class SnmpClient
    {
        public static async Task<string> GetStringAsync(string host, string oid, int timeoutMs, CancellationToken token)
        {
            // The request is built outside the try, so a malformed OID string throws to the caller
            // instead of yielding null.
            byte[] request = BuildGetRequest(oid);
            using (UdpClient udp = new UdpClient())
            {
                // Cancellation closes the socket, which faults the pending receive; the catch
                // turns that into null. The registration is disposed in finally so the callback
                // cannot run after the client is disposed.
                IDisposable registration = token.Register(delegate { try { udp.Close(); } catch {} });
                try
                {
                    udp.Client.ReceiveTimeout = timeoutMs;
                    udp.Connect(host, 161);
                    await udp.SendAsync(request, request.Length).ConfigureAwait(false);
                    Task<UdpReceiveResult> receive = udp.ReceiveAsync();
                    // The delay bounds the wait. If it finishes first, or is cancelled, WhenAny
                    // returns it rather than the receive task, and the method returns null.
                    Task done = await Task.WhenAny(receive, Task.Delay(timeoutMs, token)).ConfigureAwait(false);
                    if (!ReferenceEquals(done, receive)) return null;
                    var r = await receive.ConfigureAwait(false);
                    return ParseFirstValue(r.Buffer);
                }
                catch
                {
                    return null;
                }
                finally
                {
                    registration.Dispose();
                }
            }
        }

        static byte[] BuildGetRequest(string oid)
        {
            // Masking off the sign bit keeps the id non-negative, since EncodeInteger only
            // produces correct bytes for values of zero or more.
            int requestId = Environment.TickCount & int.MaxValue;
            // Version 0 is SNMPv1; the value is sent as NULL because a GetRequest carries no
            // value.
            byte[] version = Tlv(0x02, new byte[] { 0x00 });
            byte[] community = Tlv(0x04, Encoding.ASCII.GetBytes("public"));
            byte[] reqId = Tlv(0x02, EncodeInteger(requestId));
            byte[] err = Tlv(0x02, new byte[] { 0x00 });
            byte[] errIndex = Tlv(0x02, new byte[] { 0x00 });
            byte[] oidBytes = Tlv(0x06, EncodeOid(oid));
            byte[] nullVal = new byte[] { 0x05, 0x00 };
            byte[] varBind = Tlv(0x30, Concat(oidBytes, nullVal));
            byte[] varBindList = Tlv(0x30, varBind);
            // Builds Sequence{version, community, GetRequest 0xA0{request-id, error-status,
            // error-index, Sequence{Sequence{OID, NULL}}}}.
            byte[] pdu = Tlv(0xA0, Concat(reqId, err, errIndex, varBindList));
            return Tlv(0x30, Concat(version, community, pdu));
        }

        /// <summary>
        /// Walks the reply by entering the outer sequence, skipping version and community, entering
        /// the PDU, skipping its three integers, entering the varbind list and first varbind,
        /// skipping the OID, then reading the value. Any bounds error thrown on the way becomes
        /// null.
        /// </summary>
        static string ParseFirstValue(byte[] data)
        {
            try
            {
                int p = 0;
                byte tag; int len; int start;
                ReadTlv(data, ref p, out tag, out len, out start);
                if (tag != 0x30) return null;
                p = start;
                SkipTlv(data, ref p);
                SkipTlv(data, ref p);
                ReadTlv(data, ref p, out tag, out len, out start);
                p = start;
                SkipTlv(data, ref p);
                SkipTlv(data, ref p);
                SkipTlv(data, ref p);
                ReadTlv(data, ref p, out tag, out len, out start);
                p = start;
                ReadTlv(data, ref p, out tag, out len, out start);
                p = start;
                SkipTlv(data, ref p);
                ReadTlv(data, ref p, out tag, out len, out start);
                if (start + len > data.Length) return null;
                switch (tag)
                {
                    case 0x04:
                        return DecodeOctetString(data, start, len);
                    case 0x02:
                    // 0x41 to 0x43 are Counter32, Gauge32 and TimeTicks, and 0x46 is Counter64;
                    // all are read as unsigned big-endian numbers.
                    case 0x41:
                    case 0x42:
                    case 0x43:
                    case 0x46:
                        return DecodeIntegerToString(data, start, len);
                    case 0x06:
                        return DecodeOid(data, start, len);
                    case 0x05:
                    // 0x80 to 0x82 are the SNMPv2 noSuchObject, noSuchInstance and endOfMibView
                    // markers, treated like NULL.
                    case 0x80:
                    case 0x81:
                    case 0x82:
                        return null;
                    default:
                        return DecodeOctetString(data, start, len);
                }
            }
            catch
            {
                return null;
            }
        }

        static string DecodeOctetString(byte[] data, int start, int len)
        {
            // An empty value yields null rather than an empty string.
            if (len <= 0) return null;
            byte[] b = new byte[len];
            Buffer.BlockCopy(data, start, b, 0, len);
            string txt = Encoding.UTF8.GetString(b).Trim(new char[] { '\0', ' ', '\r', '\n', '\t' });
            // UTF8 decode on bad bytes uses replacement chars; fallback to Default.
            if (txt.Count(ch => ch == '\uFFFD') > 2) return Encoding.Default.GetString(b).Trim(new char[] { '\0', ' ', '\r', '\n', '\t' });
            return txt;
        }

        static string DecodeIntegerToString(byte[] data, int start, int len)
        {
            ulong v = 0;
            // Accumulates big-endian bytes; for example 01 2C gives 256 + 44 = 300.
            for (int i = 0; i < len; i++) v = (v << 8) | data[start + i];
            return v.ToString();
        }

        static void SkipTlv(byte[] data, ref int p)
        {
            byte tag; int len; int start;
            ReadTlv(data, ref p, out tag, out len, out start);
            // Leaves p just past the contents of the block it read.
            p = start + len;
        }

        static void ReadTlv(byte[] data, ref int p, out byte tag, out int len, out int start)
        {
            // The length is in short form when its high bit is clear; otherwise the low 7 bits
            // give 1 to 4 following length bytes, so 82 01 F4 means 500. On return, p and start
            // point to the first content byte.
            if (p >= data.Length) throw new IndexOutOfRangeException();
            tag = data[p++];
            if (p >= data.Length) throw new IndexOutOfRangeException();
            byte l = data[p++];
            if ((l & 0x80) == 0)
            {
                len = l;
            }
            else
            {
                int octets = l & 0x7F;
                if (octets <= 0 || octets > 4 || p + octets > data.Length) throw new InvalidOperationException();
                len = 0;
                for (int i = 0; i < octets; i++) len = (len << 8) | data[p++];
            }
            start = p;
            if (start + len > data.Length) throw new IndexOutOfRangeException();
        }

        static byte[] EncodeInteger(int value)
        {
            List<byte> l = new List<byte>();
            // Emits the minimal big-endian bytes, adding a leading zero when the top bit is set so
            // BER reads the value as positive: 200 becomes 00 C8.
            do { l.Insert(0, (byte)(value & 0xFF)); value >>= 8; } while (value > 0);
            if ((l[0] & 0x80) != 0) l.Insert(0, 0);
            return l.ToArray();
        }
        static byte[] EncodeOid(string oid)
        {
            int[] parts = oid.Split('.').Where(x => x.Length > 0).Select(int.Parse).ToArray();
            if (parts.Length < 2) throw new ArgumentException("Invalid OID");
            List<byte> b = new List<byte> { (byte)(parts[0] * 40 + parts[1]) };
            for (int i = 2; i < parts.Length; i++)
            {
                uint value = (uint)parts[i];
                List<byte> part = new List<byte> { (byte)(value & 0x7F) };
                value >>= 7;
                while (value > 0) { part.Insert(0, (byte)((value & 0x7F) | 0x80)); value >>= 7; }
                b.AddRange(part);
            }
            return b.ToArray();
        }
        static string DecodeOid(byte[] data, int start, int len)
        {
            if (len <= 0) return null;
            List<uint> parts = new List<uint>();
            // Splits the first byte back into two arcs, turning 43 into 1 and 3; trailing bytes
            // that never end an arc are dropped.
            byte first = data[start];
            parts.Add((uint)(first / 40));
            parts.Add((uint)(first % 40));
            uint current = 0;
            for (int i = 1; i < len; i++)
            {
                byte b = data[start + i];
                current = (current << 7) | (uint)(b & 0x7F);
                if ((b & 0x80) == 0)
                {
                    parts.Add(current);
                    current = 0;
                }
            }
            return string.Join(".", parts);
        }
        static byte[] Tlv(byte tag, byte[] value) { return Concat(new byte[] { tag }, EncodeLength(value.Length), value); }
        static byte[] EncodeLength(int len)
        {
            // Lengths of 128 or more use the long form: 300 becomes 82 01 2C.
            if (len < 128) return new byte[] { (byte)len };
            List<byte> l = new List<byte>();
            for (int v = len; v > 0; v >>= 8) l.Insert(0, (byte)(v & 0xFF));
            l.Insert(0, (byte)(0x80 | l.Count));
            return l.ToArray();
        }
        static byte[] Concat(params byte[][] arrays)
        {
            int n = arrays.Sum(a => a.Length);
            byte[] r = new byte[n];
            int p = 0;
            foreach (byte[] a in arrays) { Buffer.BlockCopy(a, 0, r, p, a.Length); p += a.Length; }
            return r;
        }
    }
}
