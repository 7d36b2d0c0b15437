namespace PairToolLib
{
    public static class Constants
    {
        /// <summary>
        /// The trailing backslash lets a subkey name be appended directly.
        /// </summary>
        public const string SOFTAP_REG_BASE = @"Software\Kvaser AB\canlib32\Remote\SoftAP\";
    }
}
