/*
 * Decodes bytes carried by an audio tone in serial-style frames. Each sample is band-pass
 * filtered, rectified and pushed into a circular buffer, while a slowly decaying peak sets the
 * detection threshold. ProcessInt16Stream runs SearchBufferForBits only every m_stateMachinePeriod
 * samples, and the delay each search returns becomes the next period, so the buffer is scanned in
 * jumps rather than sample by sample. A bit period with tone above the threshold reads as 0 and a
 * quiet one as 1. Received bytes, parity or stop-bit errors, and gaining or losing byte lock are
 * reported through the three events, on the caller's thread.
 */
using System;
using Android.Util;
using DradaVia.Utils;
using DradaVia.MobileAdapter;

namespace DradaVia.OvaGraphMobile.Droid
{
    public class AudioUARTDemodulator
    {

        /// <summary>
        /// One instance, m_byteDescriptor, is reused for every ByteReceived event, so a handler
        /// must copy Data before returning. Handled is reset to false before each raise.
        /// </summary>
        public class ByteDescriptor
        {
            public byte Data { get; set; }
            public bool Handled { get; set; }
        }

        /// <summary>
        /// The fraction of the decaying peak used as the threshold. At the default 0.33, a sample
        /// counts as tone when it exceeds a third of the recent peak.
        /// </summary>
        public float Sensitivity { get; set; }

        public event EventHandler<ByteDescriptor> ByteReceived;

        public event EventHandler ByteError;

        public event EventHandler<bool> ByteLockChanged;

        private int m_sampleRate;
        private int m_baudRate;
        private int m_samplesPerBit;

        private CircularBuffer<short> m_buffer;

        private AudioBandPassFilter m_bpf = new AudioBandPassFilter();

        private short m_currentThreshold;

        /// <summary>
        /// The number of samples to push before the next search. It starts at 0 so the first sample
        /// triggers a search, and afterwards it is overwritten by SearchBufferForBits' delay
        /// output.
        /// </summary>
        private int m_stateMachinePeriod;
        private int m_stateMachineCheck;

        private byte m_bitData;
        private int m_bitCount;
        private int m_byteCount;
        /// <summary>
        /// Starts at PACKET_SINCE_BYTE_COUNT so the first decoded byte raises
        /// ByteLockChanged(true).
        /// </summary>
        private int m_packetsSinceLastByte;
        private int m_packetCount;
        private const int PACKET_SINCE_BYTE_COUNT = 4;

        private int m_maxRecent;

        private enum BitState
        {
            Silence,
            Waiting,
            StartBit,
            DataBits,
            ParityBit,
            StopBit,
            Reset
        }

        private ByteDescriptor m_byteDescriptor = new ByteDescriptor();

        public AudioUARTDemodulator( int sampleRate, int baud )
        {
            m_sampleRate = sampleRate;
            m_baudRate = baud;
            // Example: 44100 / 1200 = 36.75, which rounds to 37 samples per bit.
            m_samplesPerBit = (int)System.Math.Round( m_sampleRate / (double)m_baudRate );

            // Holds 36 bit periods, 1332 samples at 37 per bit. A search reads at most about 22
            // bit periods past a start edge found within the first period, so it stays inside the
            // buffer.
            m_buffer = new CircularBuffer<short>( m_samplesPerBit * 36 );

            m_byteCount = 0;
            m_currentThreshold = 0;
            Sensitivity = 0.33f;

            m_packetsSinceLastByte = PACKET_SINCE_BYTE_COUNT;
        }

        private void RaiseByteLockChanged( bool value )
        {
            EventHandler<bool> handler = ByteLockChanged;
            if ( handler != null )
            {
                handler( this, value );
            }
        }

        private void RaiseByteReceived( ByteDescriptor value )
        {
            EventHandler<ByteDescriptor> handler = ByteReceived;
            if ( handler != null )
            {
                handler( this, value );
            }
        }

        private void RaiseByteError()
        {
            EventHandler handler = ByteError;
            if ( handler != null )
            {
                handler( this, null );
            }
        }

        private bool BitPeriodWasNoisy( short noiseThreshold, int offset, int width )
        {
            // Only the middle third is tested, so samples near the bit boundaries do not decide
            // the bit. With width 37, i runs from 12 to 23.
            for ( int i = width / 3 ; i < ( 2 * width / 3 ) ; ++i )
            {
                if ( m_buffer[offset + i] > noiseThreshold )
                    return true;
            }
            return false;
        }

        private int FindFirstPotentialNoise( short threshold, int start_idx, int max_idx )
        {
            for ( int i = start_idx ; i < max_idx ; ++i )
            {
                if ( m_buffer[i] > threshold )
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Searches the buffer for bits and returns true if found, and the delay to skip after if found or not.
        /// </summary>
        /// <returns><c>true</c>, if for bits in buffer was searched, <c>false</c> otherwise.</returns>
        /// <param name="threshold">Threshold.</param>
        /// <param name="bitWidth">Bit width.</param>
        /// <param name="value">Value.</param>
        /// <param name="silent">If set to <c>true</c> silent.</param>
        private bool SearchBufferForBits( short threshold, int bitWidth, out byte value, out int delay, bool silent = false )
        {
            // Frame layout relative to the start edge at index: start bit (tone) at 0, eight data
            // bits MSB first at 1..8, even parity at 9, a quiet stop bit at 10, then periods
            // 11..21 must all be quiet. The delay output is how many samples to wait before
            // searching again.
            int retDelay = bitWidth;
            int index;
            int bitIdx;
            byte ret = 0;
            bool found = false;

            // Until the buffer has filled, no search is made and the delay stays at one bit width.
            if ( m_buffer.IsFull )
            {
                retDelay = bitWidth * 3;
                // Looks for the first sample above the threshold in the first four bit widths.
                // Example with w=37: an edge at 100 is beyond 37, so the wait is 63 samples and
                // the search is dropped; no edge at all gives a wait of 111.
                index = FindFirstPotentialNoise( threshold, 0, bitWidth * 3 + bitWidth );

                if ( index > bitWidth )
                {
                    retDelay = index - bitWidth;
                    index = -1;
                }

                if ( index >= 0 )
                {
                    retDelay = index;
                    // If the middle of the candidate start bit is quiet, the edge was a spike. The
                    // wait is then index samples, and no byte is decoded.
                    if ( BitPeriodWasNoisy( threshold, index, bitWidth ) )
                    {
                        retDelay += bitWidth;
                        found = true;
                    }
                }

                if ( found )
                {
                    // Any tone in the 11 periods after the frame rejects the candidate, and the
                    // search retries one bit width later.
                    for ( int bc = 0 ; bc < 11 && found ; ++bc )
                    {
                        if ( BitPeriodWasNoisy( threshold, index + bitWidth * 11 + bitWidth * bc, bitWidth ) )
                        {
                            retDelay = bitWidth;
                            found = false;
                        }
                    }
                }

                if ( found )
                {
                    ret = 0;
                    m_bitCount = 0;
                    for ( bitIdx = 0 ; bitIdx < 8 ; ++bitIdx )
                    {
                        ret <<= 1;
                        // Quiet reads as 1 and tone as 0. Shifting left first puts the first data
                        // bit in the most significant position, and m_bitCount counts the 1 bits.
                        if ( !BitPeriodWasNoisy( threshold, index + bitWidth * ( bitIdx + 1 ), bitWidth ) )
                        {
                            ret |= 1;
                            ++m_bitCount;
                        }
                    }
                }

                if ( found )
                { // parity bit
                    bool pbit = false;
                    if ( !BitPeriodWasNoisy( threshold, index + bitWidth * 9, bitWidth ) )
                    {
                        ++m_bitCount;
                        pbit = true;
                    }
                    // Even parity: the data ones plus a quiet parity bit must total an even count.
                    // Example: 0x03 has two ones, so the parity period must carry tone.
                    if ( m_bitCount % 2 != 0 )
                    {
                        if ( !silent )
                        {
                            RaiseByteError();
                            AppDebug.Info( "Parity Bit Error {0:D} 0x{0:X2}, bitCount {1}, marked {2} at threshold {3}", ret, m_bitCount, pbit, threshold );
                            AppDebug.Info( m_buffer.DebugString( bitWidth ) );
                        }
                        // After a framing error the whole 11-bit frame is skipped before the next
                        // search.
                        retDelay = index + bitWidth * 11;
                        found = false;
                    }
                }

                if ( found && BitPeriodWasNoisy( threshold, index + bitWidth * 10, bitWidth ) )
                {
                    if ( !silent )
                    {
                        RaiseByteError();
                        AppDebug.Info( "Stop Bit Error {0:D} 0x{0:X2} at threshold {1}", ret, threshold );
                        AppDebug.Info( m_buffer.DebugString( bitWidth ) );
                    }

                    retDelay = index + bitWidth * 11;
                    found = false;
                }

                if ( found )
                {
                    if ( !silent )
                    {
                        // When not silent, only every 1000th byte is logged, starting with the
                        // first, since m_byteCount is 0 then.
                        if ( m_byteCount % 1000 == 0 )
                        {
                            AppDebug.Info( "Byte {1}: {0:D} 0x{0:X2} at threshold {2}", ret, m_byteCount, threshold );
                            AppDebug.Info( m_buffer.DebugString( bitWidth ) );
                        }
                    }

                    m_byteCount++;

                    // On success both the frame and the 11 quiet periods are skipped: index + 22
                    // bit widths, e.g. index + 814 samples at 37 per bit.
                    retDelay = index + bitWidth * 11 + bitWidth * 11;
                }
            }
            delay = retDelay;
            value = ret;
            return found;
        }

        public void ProcessInt16Stream( short[] inputBuffer, int offset, int count )
        {
            ++m_packetsSinceLastByte;
            m_packetCount++;
            AppDebug.Info( "Packet Count {0} contains {1}", m_packetCount, count );
            for ( int i = 0 ; i < count ; ++i )
            {
                short s = inputBuffer[offset + i];

                short v = (short)System.Math.Round( m_bpf.FilterValue( s ) );
                // Negating short.MinValue would overflow back to itself, so it is clamped to
                // MaxValue before rectifying.
                if ( v == short.MinValue ) v = short.MaxValue;
                if ( v < 0 ) v *= -1;

                m_buffer.Push( v );

                // Peak follower: it jumps up to any larger sample and otherwise decays by 1 per
                // sample, never below 0.
                if ( v > m_maxRecent )
                {
                    m_maxRecent = v;
                }
                else
                {
                    if ( m_maxRecent > 0 )
                    {
                        m_maxRecent--;
                    }
                }

                ++m_stateMachineCheck;
                if ( m_stateMachineCheck >= m_stateMachinePeriod )
                {
                    m_stateMachineCheck = 0;

                    // Example: a peak of 9000 at sensitivity 0.33 gives a threshold of 2970. A
                    // zero threshold skips the search.
                    m_currentThreshold = (short)( m_maxRecent * Sensitivity );

                    if ( m_currentThreshold > 0 && SearchBufferForBits( m_currentThreshold, m_samplesPerBit, out m_bitData, out m_stateMachinePeriod ) )
                    {
                        // Lock is announced only when a byte arrives after at least four packets
                        // without one, or on the very first byte.
                        if ( m_packetsSinceLastByte >= PACKET_SINCE_BYTE_COUNT )
                        {
                            RaiseByteLockChanged( true );
                        }
                        m_packetsSinceLastByte = 0;

                        m_byteDescriptor.Data = m_bitData;
                        m_byteDescriptor.Handled = false;
                        RaiseByteReceived( m_byteDescriptor );
                    }
                }
            }

            // Equality rather than >= makes the lock-lost event fire once, on the fourth
            // consecutive packet with no byte.
            if ( m_packetsSinceLastByte == PACKET_SINCE_BYTE_COUNT )
            {
                RaiseByteLockChanged( false );
                m_currentThreshold = 0;
            }
        }
    }
}
