namespace OBSController
{
    /// <summary>
    /// Version courante de l'application, au format X.Y.Z.
    /// </summary>
    public static class AppVersion
    {
        /// <summary>
        /// Must keep the X.Y.Z form described above.
        /// </summary>
        public const string Current = "1.0.9";
    }
}
