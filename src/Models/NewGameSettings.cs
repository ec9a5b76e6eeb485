/*
 * Checks a player's new-game choices and then freezes them into a read-only snapshot for
 * generation. NewGameSettings is the editable side: Clone gives an independent working copy,
 * Validate throws a TitanWorldsGenerationException tagged "Profile" at the first rule broken, and
 * Freeze runs Validate before building the snapshot. FrozenNewGameSettings copies the mode, seed
 * and star count and clones the layout and Master design, so later edits to the settings cannot
 * reach it. WithSeed is the only way to change a frozen seed, and it returns a new snapshot.
 */
using TitanWorlds.Generation;
using TitanWorlds.Validation;

namespace TitanWorlds.Models
{
    /// <summary>Editable run settings.</summary>
    public sealed class NewGameSettings
    {
        /// <summary>
        /// Inclusive bounds checked by Validate; the error texts repeat them literally, so a change
        /// here must be matched there.
        /// </summary>
        public const int MinStarCount = 20;
        public const int MaxStarCount = 80;
        public const int MaxSeed = 99999999;

        /// <summary>
        /// Mode and StarCount start as Simple and 64, which lies inside the 20..80 range.
        /// </summary>
        public GenerationMode Mode = GenerationMode.Simple;
        public int StarCount = 64;

        /// <summary>Expanded simple mode freezes astrophysical rules.</summary>
        public bool Expanded;
        public bool VirtualAnchor;
        /// <summary>
        /// A null value counts as false when frozen, because the snapshot reads it with
        /// GetValueOrDefault.
        /// </summary>
        public bool? AstrophysicalRules;
        public int Seed;

        public P2Profile Layout = P2Profile.CreateDefault();
        public MasterDesign Master;

        public static NewGameSettings CreateNewGeneration() { return CreateNewGeneration(true); }

        /// <summary>
        /// Only the layout and AstrophysicalRules differ from a plain new instance; the mode, seed
        /// and star count keep their field defaults.
        /// </summary>
        public static NewGameSettings CreateNewGeneration(bool? astrophysicalRules)
        {
            return new NewGameSettings { Layout = P2Profile.CreateNewGeneration(), AstrophysicalRules = astrophysicalRules };
        }

        public static NewGameSettings CreateNaturalGeneration()
        {
            return new NewGameSettings
            {
                Layout = P2Profile.CreateNewGeneration(PlanetaryLayout.CreatePeripheral()),
                AstrophysicalRules = true
            };
        }
        /// <summary>
        /// MemberwiseClone copies the value fields, but Layout and Master would still be shared
        /// references, so each is replaced by its own Clone() when it is not null.
        /// </summary>
        public NewGameSettings Clone()
        {
            NewGameSettings copy = (NewGameSettings)MemberwiseClone();
            copy.Layout = Layout == null ? null : Layout.Clone();
            copy.Master = Master == null ? null : Master.Clone();
            return copy;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws, so the reported field is
        /// always the earliest broken rule; for example a seed of 100000000 fails at "seed" before
        /// the star count is looked at.
        /// </summary>
        public void Validate()
        {
            if (Mode != GenerationMode.Simple && Mode != GenerationMode.Expert && Mode != GenerationMode.Master)
                throw new TitanWorldsGenerationException("Profile", "mode", "Choose Simple, Expert or Master mode.");
            if (Seed < 0 || Seed > MaxSeed)
                throw new TitanWorldsGenerationException("Profile", "seed", "Enter a seed from 0 to 99999999.");
            if (StarCount < MinStarCount || StarCount > MaxStarCount)
                throw new TitanWorldsGenerationException("Profile", "starCount", "Choose 20 to 80 stars.");
            // A virtual anchor returns early, so the layout, astrophysical and Master rules below
            // are never applied; the frozen snapshot then discards the layout and uses
            // P2Profile.CreateDefault().
            if (VirtualAnchor)
            {
                if (Mode != GenerationMode.Simple)
                    throw new TitanWorldsGenerationException("Profile", "virtualAnchor", "The experimental virtual anchor requires Simple mode with vanilla planets.");
                return;
            }
            P2Profile.Validate(Layout);
            // This check and every later one run only after P2Profile.Validate has accepted the
            // layout.
            if (AstrophysicalRules == true && !Layout.UsesSizeMultipliers)
                throw new TitanWorldsGenerationException("Profile", "astrophysicalRules", "Astrophysical rules require an effective-radius multiplier layout.");
            if (Layout.UsesVariedSurface || Layout.UsesNaturalLayout)
                throw new TitanWorldsGenerationException("Profile", "profile.generatorVersion", "The varied surface generator stamp belongs to a frozen save contract.");
            // A layout without size multipliers is accepted only when its stamp is exactly
            // "titanworlds-gen-3".
            if (!Layout.UsesSizeMultipliers && Layout.GeneratorVersionStamp != "titanworlds-gen-3")
                throw new TitanWorldsGenerationException("Profile", "profile.generatorVersion", "This user profile requires a different version of Titan Worlds.");
            if (Mode == GenerationMode.Master)
            {
                if (Master == null) throw new TitanWorldsGenerationException("Profile", "master", "Choose a Master system template.");
                Master.Validate();
                if ((Master.IsCentral || Master.UsesGalaxyMultiplicity) && !Layout.UsesSizeMultipliers)
                    throw new TitanWorldsGenerationException("Profile", "master.central", "A central system requires the effective-radius multiplier generator.");
                // Every Master host must carry the design's generator stamp, and a host with a
                // planetary layout must match the design's planetary-layout stamp; because of the
                // ?. operator, a design without a planetary layout compares against null, so any
                // host that has one is rejected.
                foreach (MasterStar star in Master.Stars)
                    if (star.Layout.GeneratorVersionStamp != Layout.GeneratorVersionStamp ||
                        (star.Layout.PlanetaryLayout != null && star.Layout.PlanetaryLayout.VersionStamp != Layout.PlanetaryLayout?.VersionStamp))
                        throw new TitanWorldsGenerationException("Profile", "master.layout.generatorVersion", "All hosts must use the same legacy-radius or multiplier semantics as this design.");
                if (Layout.PlanetaryLayout != null)
                {
                    // Stars[0] is treated as the starting system, and its planetary layout must
                    // exist, pass the birth checks and use the same BirthSizeSteps as the outer
                    // layout.
                    PlanetaryLayout birth = Master.Stars[0].Layout.PlanetaryLayout;
                    P2Profile.Require(birth != null, "master.birth", "Choose the exact starting system layout.");
                    birth.Validate(true, true);
                    P2Profile.Require(birth.BirthSizeSteps == Layout.PlanetaryLayout.BirthSizeSteps,
                        "master.birth.birthSizeSteps", "Choose the same birth size in the starting and outer layouts.");
                }
            }
        }

        public FrozenNewGameSettings Freeze()
        {
            Validate();
            return new FrozenNewGameSettings(this);
        }
    }

    /// <summary>
    /// Immutable snapshot built only through the internal constructor, which NewGameSettings.Freeze
    /// calls after Validate has passed.
    /// </summary>
    public sealed class FrozenNewGameSettings
    {
        private readonly P2Profile _layout;
        private readonly MasterDesign _master;

        internal FrozenNewGameSettings(NewGameSettings settings)
        {
            Mode = settings.Mode;
            VirtualAnchor = settings.VirtualAnchor;
            // A virtual anchor forces Expanded off, whatever the editable setting says.
            Expanded = !VirtualAnchor && settings.Expanded;
            // True only when there is no virtual anchor, the run is Expanded or in Master mode,
            // and AstrophysicalRules is true; null or false gives false.
            UsesAstrophysicalRules = !VirtualAnchor && (Expanded || settings.Mode == GenerationMode.Master) &&
                settings.AstrophysicalRules.GetValueOrDefault();
            Seed = settings.Seed;
            StarCount = settings.StarCount;
            // Cloning here keeps later edits to the editable settings from reaching the snapshot.
            _layout = VirtualAnchor ? P2Profile.CreateDefault() : settings.Layout.Clone();
            _master = Mode == GenerationMode.Master ? settings.Master.Clone() : null;
        }
        public GenerationMode Mode { get; }
        public bool Expanded { get; }
        public bool VirtualAnchor { get; }
        public bool UsesAstrophysicalRules { get; }
        public int Seed { get; private set; }
        public int StarCount { get; }
        /// <summary>
        /// True only for a Master design that is not central and has more than one star; a
        /// single-star or central design, or any non-Master run, gives false.
        /// </summary>
        public bool RequiresMovingStars
        {
            get { return _master != null && !_master.IsCentral && _master.Stars.Length > 1; }
        }
        internal bool UsesSizeMultipliers { get { return _layout.UsesSizeMultipliers; } }
        internal string CentralPreviewFingerprint { get; set; }

        /// <summary>
        /// Callers get a clone, so changing it cannot alter the frozen layout.
        /// </summary>
        public P2Profile CopyLayout()
        {
            return _layout.Clone();
        }

        public MasterDesign CopyMaster()
        {
            return _master == null ? null : _master.Clone();
        }

        /// <summary>
        /// Applies the same 0..MaxSeed range as Validate but throws ArgumentOutOfRangeException.
        /// MemberwiseClone shares the cloned layout and Master with the original, which is
        /// acceptable because both are only handed out as further clones.
        /// </summary>
        internal FrozenNewGameSettings WithSeed(int seed)
        {
            if (seed < 0 || seed > NewGameSettings.MaxSeed)
                throw new System.ArgumentOutOfRangeException("seed");
            FrozenNewGameSettings copy = (FrozenNewGameSettings)MemberwiseClone();
            copy.Seed = seed;
            // Cleared so that a preview fingerprint recorded under the old seed does not carry
            // over to the new one.
            copy.CentralPreviewFingerprint = null;
            return copy;
        }
    }
}
