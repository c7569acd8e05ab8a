using System.Collections.Generic;
using System.Threading;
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
        /// A bounded channel that drops the oldest item when full, so Add never waits. _count
        /// mirrors the number of buffered items: Add counts each item in, and Take and the drop
        /// count it out.
        /// </summary>
        private readonly Channel<T> _channel;
        // チャンネルの実際の要素数を厳密に保持するローカルカウンタ
        private int _count; 

        public MostRecentBlockingCollection(int capacity)
        {
            _channel = Channel.CreateBounded<T>(
                new BoundedChannelOptions(capacity)
                {
                    FullMode = BoundedChannelFullMode.DropOldest,
                    SingleWriter = true
                },
                dropped => Interlocked.Decrement(ref _count));
        }

        public bool IsCompleted => _channel.Reader.Completion.IsCompleted;

        /// <summary>
        /// When the buffer is full, the write drops one old item, which the drop callback counts
        /// out, and adds the new one.
        /// </summary>
        public void Add(T item)
        {
            // 書き込み時の待機処理を完全にスキップして即座にドロップ
            _channel.Writer.WriteAsync(item).AsTask().GetAwaiter().GetResult();

            Interlocked.Increment(ref _count);
        }

        /// <summary>
        /// Blocks the calling thread until an item arrives. After CompleteAdding has emptied the
        /// channel, ReadAsync throws ChannelClosedException.
        /// </summary>
        public T Take()
        {
            var result = _channel.Reader.ReadAsync().AsTask().GetAwaiter().GetResult();
            Interlocked.Decrement(ref _count);
            return result;
        }

        public void CompleteAdding() => _channel.Writer.Complete();

        // 変なマイナスの値を参照してエラーにならないよう最低0を保証
        public int Count => System.Math.Max(_count, 0);
        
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
                    Interlocked.Decrement(ref _count);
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
