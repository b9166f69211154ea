namespace Windows
{
    public class Windows
    {
        /// <summary>
        /// Returns the int sum; overflow wraps around unless arithmetic is checked.
        /// </summary>
        public int addieren(int zahl1, int zahl2)
        {
            return zahl1 + zahl2;
        }
    }
}
