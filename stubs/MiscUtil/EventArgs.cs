// Stand-in for the MiscUtil library: an EventArgs that carries one value.
namespace MiscUtil {
    public class EventArgs<T> : System.EventArgs {
        public EventArgs(T value) {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
