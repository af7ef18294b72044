namespace ValriVio
{
    sealed class Progress
    {
        public string Stage;          // a Strings key
        /// <summary>
        /// A value of -1 means unknown and must not be shown as a percentage.
        /// </summary>
        public double Fraction;       // 0..1, or -1 while unknown
        public string Detail;
    }
}
