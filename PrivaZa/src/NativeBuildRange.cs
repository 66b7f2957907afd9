namespace PrivaZa
{
    // Inclusive build range used when deciding whether a native is expected to work on a specific game build.
    public readonly struct NativeBuildRange
    {
        /// <summary>
        /// Both bounds are inclusive; the family is used only in the text form.
        /// </summary>
        public NativeBuildRange(GameFamily family, int minBuild, int maxBuild)
        {
            Family = family;
            MinBuild = minBuild;
            MaxBuild = maxBuild;
        }

        public GameFamily Family { get; }

        public int MinBuild { get; }

        public int MaxBuild { get; }

        public bool Contains(int build)
        {
            // A 0-0 range contains only build 0.
            return build >= MinBuild && build <= MaxBuild;
        }

        public override string ToString()
        {
            return Family + " v1.0." + MinBuild + "-v1.0." + MaxBuild;
        }
    }
}
