/*
 * Steps a right-shifting linear feedback register: each Shift drops the low bit, first XORing the
 * state with the polynomial when that bit is 1. State starts at 1 unless supplied.
 */
namespace Melmevo.LabSatScenarioConverter.Models
{
    class LinearShift
    {
        private readonly uint polynomial;
        private uint state = 1;

        public LinearShift(uint polynomial)
        {
            this.polynomial = polynomial;
        }

        public LinearShift(uint polynomial, uint state)
        {
            this.polynomial = polynomial;
            this.state = state;
        }

        public void Shift()
        {
            // For example, with polynomial 11 and state 1, (1 ^ 11) >> 1 gives 5, while an even
            // state such as 4 just halves to 2.
            if ((state & 1) == 1)
            {
                state = (state ^ polynomial) >> 1;
            }
            else
            {
                state >>= 1;
            }
        }

        public uint State()
        {
            return state;
        }
    }
}
