/*
 * Holds two BigNumber values, First and Second, each a new BigNumber unless the constructor
 * supplies them.
 */
namespace ChannelPanels {
    internal class NumberPair {
        public NumberPair() {
        }

        public NumberPair(
          BigNumber first,
          BigNumber second) {
            this.First = first;
            this.Second = second;
        }

        public BigNumber First = new BigNumber();
        public BigNumber Second = new BigNumber();
    }
}
