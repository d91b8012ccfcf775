using System;
using System.Collections.Generic;

namespace DradaVia.MobileAdapter
{
    public class MobileAdapterPacket
    {
        public MobileAdapterPacket(MobileAdapterPacketType packetType, byte[] data)
        {
            PacketType = packetType;
            Data = data;
        }

        public MobileAdapterPacketType PacketType { get; private set; }
        public byte[] Data { get; private set; }
    }

    /// <summary>
    /// Frames a byte stream, one byte at a time, into packets. Two framings are recognised:
    /// <list type="bullet">
    /// <item>Binary (audio adapter): 0xA5, TYPE (0..4), LEN (at most 29), LEN payload bytes, CHK,
    /// where (TYPE + LEN + payload + CHK) &amp; 0xFF == 0. An AC or DC packet carries at least 2
    /// payload bytes.</item>
    /// <item>Text (wireless sensor): '$', Base64 text of at most 64 characters, then '\r' or '\n'.
    /// It is an AdvancedSensor packet whose decoded data is at least 4 bytes.</item>
    /// </list>
    /// Bytes outside a frame are skipped until the next start byte; a frame that breaks these
    /// rules is dropped. Multi-byte values inside the data are big-endian.
    /// </summary>
    public class MobileAdapterPacketDetector
    {
        public const byte BINARY_START = 0xA5;
        public const byte TEXT_START = (byte)'$';
        public const int MAX_PAYLOAD = 29;
        public const int MAX_TEXT = 64;

        private enum State { Idle, Type, Length, Payload, Checksum, Text }

        private State m_state = State.Idle;
        private MobileAdapterPacketType m_type;
        private int m_length;
        private int m_sum;
        private readonly List<byte> m_payload = new List<byte>();

        public event EventHandler<MobileAdapterPacket> PacketDetected;

        /// <summary>
        /// Drops any partly assembled packet.
        /// </summary>
        public void Reset()
        {
            m_state = State.Idle;
            m_payload.Clear();
        }

        public void ProcessByte(byte b)
        {
            switch (m_state)
            {
                case State.Idle:
                    m_payload.Clear();
                    if (b == BINARY_START)
                        m_state = State.Type;
                    else if (b == TEXT_START)
                        m_state = State.Text;
                    break;

                case State.Type:
                    if (b > (byte)MobileAdapterPacketType.Calibration)
                    {
                        Reset();
                        break;
                    }
                    m_type = (MobileAdapterPacketType)b;
                    m_sum = b;
                    m_state = State.Length;
                    break;

                case State.Length:
                    bool isAdc = m_type == MobileAdapterPacketType.AC || m_type == MobileAdapterPacketType.DC;
                    if (b > MAX_PAYLOAD || (isAdc && b < 2))
                    {
                        Reset();
                        break;
                    }
                    m_length = b;
                    m_sum += b;
                    m_state = m_length > 0 ? State.Payload : State.Checksum;
                    break;

                case State.Payload:
                    m_payload.Add(b);
                    m_sum += b;
                    if (m_payload.Count == m_length)
                        m_state = State.Checksum;
                    break;

                case State.Checksum:
                    if (((m_sum + b) & 0xFF) == 0)
                        Raise(m_type, m_payload.ToArray());
                    Reset();
                    break;

                case State.Text:
                    if (b == '\r' || b == '\n')
                    {
                        RaiseText();
                        Reset();
                    }
                    else if (IsBase64(b) && m_payload.Count < MAX_TEXT)
                    {
                        m_payload.Add(b);
                    }
                    else
                    {
                        Reset();
                    }
                    break;
            }
        }

        private static bool IsBase64(byte b)
        {
            return (b >= 'A' && b <= 'Z') || (b >= 'a' && b <= 'z') || (b >= '0' && b <= '9') || b == '+' || b == '/' || b == '=';
        }

        private void RaiseText()
        {
            byte[] data;
            try
            {
                data = Convert.FromBase64String(System.Text.Encoding.ASCII.GetString(m_payload.ToArray()));
            }
            catch (FormatException)
            {
                return;
            }
            if (data.Length >= 4)
                Raise(MobileAdapterPacketType.AdvancedSensor, data);
        }

        private void Raise(MobileAdapterPacketType type, byte[] data)
        {
            PacketDetected?.Invoke(this, new MobileAdapterPacket(type, data));
        }
    }
}
