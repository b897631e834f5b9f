/*
 * Holds fourteen independent strings. Each is read and written through a pair of overloaded
 * methods that share one name: the parameterless form returns the slot and the one-argument form
 * replaces it. The slots share no state and need no order of calls. Every slot starts as
 * string.Empty, so reading before any write gives an empty string. No value is checked, so
 * whatever is written, null included, is what a later read returns.
 */
namespace Agent
{
    internal class TextStore
    {
        /// <summary>
        /// The getter and setter differ only by parameter count, not by a Get or Set prefix. For
        /// example, Slot1("abc") followed by Slot1() returns abc, while Slot2() still returns its
        /// own value.
        /// </summary>
        public string Slot1()
        {
            return slot1;
        }

        public void Slot1(string value)
        {
            slot1 = value;
        }

        public string Slot2()
        {
            return slot2;
        }

        public void Slot2(string value)
        {
            slot2 = value;
        }

        public string Slot3()
        {
            return slot3;
        }

        public void Slot3(string value)
        {
            slot3 = value;
        }

        public string Slot4()
        {
            return slot4;
        }

        public void Slot4(string value)
        {
            slot4 = value;
        }

        public string Slot5()
        {
            return slot5;
        }

        public void Slot5(string value)
        {
            slot5 = value;
        }

        public string Slot6()
        {
            return slot6;
        }

        public void Slot6(string value)
        {
            slot6 = value;
        }

        public string Slot7()
        {
            return slot7;
        }

        public void Slot7(string value)
        {
            slot7 = value;
        }

        public string Slot8()
        {
            return slot8;
        }

        public void Slot8(string value)
        {
            slot8 = value;
        }

        public string Slot9()
        {
            return slot9;
        }

        public void Slot9(string value)
        {
            slot9 = value;
        }

        public string Slot10()
        {
            return slot10;
        }

        public void Slot10(string value)
        {
            slot10 = value;
        }

        public string Slot11()
        {
            return slot11;
        }

        public void Slot11(string value)
        {
            slot11 = value;
        }

        public string Slot12()
        {
            return slot12;
        }

        public void Slot12(string value)
        {
            slot12 = value;
        }

        public string Slot13()
        {
            return slot13;
        }

        public void Slot13(string value)
        {
            slot13 = value;
        }

        public string Slot14()
        {
            return slot14;
        }

        public void Slot14(string value)
        {
            slot14 = value;
        }

        /// <summary>
        /// These are the starting values for all fourteen slots; changing one here changes what its
        /// getter returns before the first write.
        /// </summary>
        private string slot1 = string.Empty;

        private string slot2 = string.Empty;

        private string slot3 = string.Empty;

        private string slot4 = string.Empty;

        private string slot5 = string.Empty;

        private string slot6 = string.Empty;

        private string slot7 = string.Empty;

        private string slot8 = string.Empty;

        private string slot9 = string.Empty;

        private string slot10 = string.Empty;

        private string slot11 = string.Empty;

        private string slot12 = string.Empty;

        private string slot13 = string.Empty;

        /// <summary>
        /// Slot14 is the last slot. There is no indexed access, so adding another slot takes a new
        /// field plus its own getter and setter pair.
        /// </summary>
        private string slot14 = string.Empty;
    }
}
