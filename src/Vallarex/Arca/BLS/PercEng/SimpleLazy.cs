using System;

namespace Vallarex.Arca.BLS.PercEng {
    /// <summary>
    /// A value computed once, on the first read of Value.
    /// </summary>
    public class SimpleLazy<T> {

        private readonly Func<T> factory;
        private bool computed;
        private T value;

        public SimpleLazy(Func<T> factory) {
            this.factory = factory;
        }

        public bool IsValueCreated => computed;

        public T Value {
            get {
                if (!computed) {
                    value = factory();
                    computed = true;
                }
                return value;
            }
        }
    }
}
