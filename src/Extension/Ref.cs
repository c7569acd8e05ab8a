using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvmeVo.Extension
{
    /// <summary>
    /// Ref-struct Like Class
    /// </summary>
    public class Ref<T>: INotifyPropertyChanged
    {
        // 値が格納されている private な変数を用意しておく
        private T _value;

        // (任意) コンストラクター
        public Ref(T value = default(T))
        {
            // The value goes through the property setter, so the constructor also raises
            // PropertyChanged.
            this.Value = value;
        }

        // public なプロパティを用意する
        public T Value
        {
            get => this._value;
            set {
                // The notification fires on every assignment, even when the new value equals the
                // old one.
                this._value = value;
                // プロパティが変更されたことを bind 先に通知する
                this.NotifyPropertyChanged();
            }
        }

        // 以下 ViewModel と同じ
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
