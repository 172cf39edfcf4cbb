using System;
using System.Threading;
using Albeno.Common.Native;
using Albeno.Net.Streaming;

namespace IDS.Views.Operation
{
  /// <summary>
  /// Synchronized level of detail buffer with side buffers for downsampled intervals
  /// </summary>
  internal sealed class ChannelBuffer
  {
    private static readonly LockDisposer _globalLock = new LockDisposer();

    public readonly EndlessBuffer<double> Lod0; // peak-to-peak live data buffer
    internal readonly EndlessBuffer<double> _lodX;
    public readonly EndlessBuffer<short> LodBufferIndexOffsets; // required for merging of new downsampled lod data with existing lod value ranges
    internal int _queueCount;
    internal double _queuedMin, _queuedMax;
    internal uint _queuedMinMaxOffset;
    internal int _currentLod; // LOD=Lod0=0,1,2,3...

    /// <summary>
    /// LOD 0 reads the raw buffer directly; higher levels read the shared downsampled buffer.
    /// </summary>
    public EndlessBuffer<double> CurrentLodBuffer => _currentLod == 0 ? Lod0 : _lodX;

    public ChannelBuffer(int capacity)
    {
      Lod0 = new EndlessBuffer<double>(capacity);
      // Half the capacity is enough, since each downsampled interval keeps only a min and a max.
      _lodX = new EndlessBuffer<double>(capacity >> 1);
      LodBufferIndexOffsets = new EndlessBuffer<short>(capacity >> 1);
    }

    /// <summary>
    /// Halves capacity until it fits maxLodCapacity, then scales it back up, so capacity becomes an
    /// exact power-of-two multiple of it. E.g. 5000000 and 1000000 give 5000000 and 625000 at LOD
    /// 3.
    /// </summary>
    public static void GetAdjustedCapacities(ref int capacity, ref int maxLodCapacity)
    {
      var lod = 0;
      while (capacity > maxLodCapacity)
      {
        capacity = capacity >> 1;
        lod++;
      }

      maxLodCapacity = capacity;
      capacity = capacity << lod;
    }

    public void SetLod(int lod)
    {
      // Changing level throws away the downsampled data and the partial interval, then rebuilds
      // from all of Lod0.
      if (lod == _currentLod) return;

      _queueCount = 0;
      _currentLod = lod;
      _lodX.Start = 0;
      _lodX.Count = 0;
      Added(Lod0.Count);
    }

    public void Added(int items)
    {
      if (_currentLod == 0) return;

      // Downsample from Lod0 to lodX only if currently required:
      (LodBufferIndexOffsets.Start, LodBufferIndexOffsets.Count) = (_lodX.Start, _lodX.Count); // the offsets move with _lodX
      LodBufferIndexOffsets.EnsureSpace((_queueCount + items) >> _currentLod & ~1);
      _lodX.EnsureSpace((_queueCount + items) >> _currentLod & ~1);
      _lodX.Count +=
        StreamDecoder.Downsample(Lod0.Buffer, Lod0.Start + Lod0.Count - items, _lodX.Buffer, LodBufferIndexOffsets.Buffer, _lodX.Start + _lodX.Count, ref _queueCount, ref _queuedMin, ref _queuedMax, ref _queuedMinMaxOffset,
          2 << _currentLod, items);
    }

    /// <summary>
    /// The caller must dispose the result to leave the shared monitor; until then all buffers are
    /// held under one lock.
    /// </summary>
    public static IDisposable GlobalLock()
    {
      _globalLock.Wait();
      return _globalLock;
    }
  }

  internal class LockDisposer : IDisposable
  {
    public void Wait()
    {
      Monitor.Enter(this);
    }

    public void Dispose()
    {
      Monitor.Exit(this);
    }
  }
}
