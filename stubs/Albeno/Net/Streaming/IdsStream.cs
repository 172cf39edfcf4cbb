// Replacement for the maker's device library: the device's sample stream, read over HTTP and decoded into positions in picometres.
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Albeno.Net.Streaming
{
    /// <summary>
    /// The stream is a sequence of packets: an int32 sample count, then per sample the requested
    /// channels in ascending bit order as int64 picometres, all little endian.
    /// </summary>
    public sealed class IdsStream : IDisposable
    {
        private readonly string _url;
        private readonly int _samplingInterval;
        private readonly ChannelType _channels;
        private readonly int _channelCount;
        private HttpWebRequest _request;
        private WebResponse _response;
        private Stream _stream;

        /// <summary>
        /// Samples per packet: about 10 ms at the sampling interval, at least 1.
        /// </summary>
        public int PerPacketSampleCount { get; }

        /// <summary>
        /// samplingInterval is in microseconds.
        /// </summary>
        public IdsStream(string url, StreamingMode mode, int samplingInterval, ChannelType channels)
        {
            _url = url;
            _samplingInterval = samplingInterval;
            _channels = channels & (ChannelType.Axis1 | ChannelType.Axis2 | ChannelType.Axis3);
            for (var bits = (int)_channels; bits != 0; bits &= bits - 1)
            {
                _channelCount++;
            }

            PerPacketSampleCount = Math.Max(1, 10_000 / samplingInterval);
        }

        /// <summary>
        /// The token can abort only the connect; once connected, cancelling it leaves the stream
        /// alone, so a blocked Read is never broken by it.
        /// </summary>
        public async Task ConnectAsync(CancellationToken ct)
        {
            _request = WebRequest.CreateHttp($"{_url}?interval={_samplingInterval}&channels={(int)_channels}&count={PerPacketSampleCount}");
            _request.ReadWriteTimeout = Timeout.Infinite;
            using (ct.Register(_request.Abort))
            {
                try
                {
                    _response = await _request.GetResponseAsync().ConfigureAwait(false);
                }
                catch (WebException) when (ct.IsCancellationRequested)
                {
                    throw new OperationCanceledException(ct);
                }
            }

            _stream = _response.GetResponseStream();
        }

        /// <summary>
        /// Blocks until bytes arrive; 0 when the device ended the stream.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count) => _stream.Read(buffer, offset, count);

        /// <summary>
        /// Decodes the whole packets in buffer[offset..offset+count) and returns the bytes they
        /// take; an incomplete packet is left for the next call. With targets, channel c of sample
        /// s goes to targets[c][sampleCount + s]; without, packets are only consumed. Stops before a
        /// packet that would take sampleCount past maxSamples.
        /// </summary>
        public int Decode(byte[] buffer, int offset, int count, long[][] targets, int maxSamples, ref int sampleCount)
        {
            var consumed = 0;
            while (count - consumed >= sizeof(int))
            {
                var position = offset + consumed;
                var samples = BitConverter.ToInt32(buffer, position);
                var packetSize = sizeof(int) + samples * _channelCount * sizeof(long);
                if (count - consumed < packetSize || sampleCount + samples > maxSamples)
                {
                    break;
                }

                if (targets != null)
                {
                    position += sizeof(int);
                    for (var s = 0; s < samples; s++)
                    {
                        for (var c = 0; c < _channelCount; c++)
                        {
                            targets[c][sampleCount + s] = BitConverter.ToInt64(buffer, position);
                            position += sizeof(long);
                        }
                    }
                }

                sampleCount += samples;
                consumed += packetSize;
            }

            return consumed;
        }

        public void Dispose()
        {
            // Aborting first drops the connection, so closing does not wait for the endless body.
            _request?.Abort();
            _stream?.Dispose();
            _response?.Dispose();
        }
    }
}
