namespace TalroNix.OnePassword
{
    /// <summary>
    /// A params that gets passed around to the SRP classes.
    /// </summary>
    internal sealed class SrpParameters
    {
        /// <summary>
        /// Settable properties so the values can be filled from a server response; Default is used
        /// only when none is passed.
        /// </summary>
        public SrpParameters()
        {
        }

        public string Method { get; set; }
        public string Algorithm { get; set; }
        public uint Iterations { get; set; }
        public byte[] Salt { get; set; }

        /// <summary>
        /// Mutable static shared by every Srp built without parameters, so its salt is one per
        /// process.
        /// </summary>
        public static SrpParameters Default = new SrpParameters()
        {
            Method = "SRPg-4096",
            Algorithm = "PBES2g-HS256",
            Iterations = 100000,
            Salt = Cryptography.GenerateRandom(16)
        };
    }
}
