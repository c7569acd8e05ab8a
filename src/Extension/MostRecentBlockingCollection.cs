using System.Collections.Generic;
using System.Threading.Channels;

namespace EvmeVo.Extension
{
    /// <summary>
    /// 容量付きのチャネル (ファーストイン・ファーストアウト)
    /// 容量を超えた場合は待機せず、最も古いアイテムを削除して追加する。
    /// </summary>
    public class MostRecentBlockingCollection<T>
    {
        /// <summary>
        /// A bounded channel that drops the oldest item when full, so Add never waits. Count is the
        /// channel's own count of buffered items.
        /// </summary>
        private readonly Channel<T> _channel;

        public MostRecentBlockingCollection(int capacity)
        {
            _channel = Channel.CreateBounded<T>(
                new BoundedChannelOptions(capacity)
                {
                    FullMode = BoundedChannelFullMode.DropOldest,
                    SingleWriter = true
                });
        }

        public bool IsCompleted => _channel.Reader.Completion.IsCompleted;

        /// <summary>
        /// When the buffer is full, the write drops one old item and adds the new one.
        /// </summary>
        public void Add(T item)
        {
            // 書き込み時の待機処理を完全にスキップして即座にドロップ
            _channel.Writer.WriteAsync(item).AsTask().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Blocks the calling thread until an item arrives. After CompleteAdding has emptied the
        /// channel, ReadAsync throws ChannelClosedException.
        /// </summary>
        public T Take()
        {
            return _channel.Reader.ReadAsync().AsTask().GetAwaiter().GetResult();
        }

        public void CompleteAdding() => _channel.Writer.Complete();

        public int Count => _channel.Reader.Count;
        
        /// <summary>
        /// Yields items until the writer has completed and the channel is drained. In between, it
        /// blocks synchronously on WaitToReadAsync.
        /// </summary>
        public IEnumerable<T> GetConsumingEnumerable()
        {
            while (true)
            {
                if (_channel.Reader.TryRead(out var item))
                {
                    yield return item;
                }
                else
                {
                    if (!_channel.Reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult())
                    {
                        break;
                    }
                }
            }
        }
    }
}
