/*
 * Holds a player's editable galaxy choices, checks them, and turns them into an immutable
 * FrozenNewGameSettings. Factory methods build starting configurations, and Clone deep-copies the
 * layout and Master design so that edits to a copy never reach the original. Freeze always runs
 * Validate first, so a frozen object only exists for settings that passed every check, and the
 * frozen constructor then takes its own copies of the layout and Master design. Validate returns
 * early for the virtual anchor and for non-Master modes, so the later checks apply only to Master
 * designs.
 */
using TitanWorlds.Validation;

namespace TitanWorlds.Models
{
    public sealed class NewGameSettings
    {
        /// <summary>
        /// Inclusive bounds that Validate enforces; the default StarCount of 64 falls inside them.
        /// </summary>
        public const int MinStarCount = 20;
        public const int MaxStarCount = 80;
        /// <summary>
        /// Seeds from 0 through this value are accepted; negative seeds are rejected.
        /// </summary>
        public const int MaxSeed = 99999999;

        public GenerationMode Mode;
        public bool Expanded;
        /// <summary>
        /// When set, Validate checks only mode, seed and star count, and it requires Simple mode;
        /// freezing then replaces the layout with a default profile.
        /// </summary>
        public bool VirtualAnchor;
        /// <summary>
        /// A preference rather than a saved fact.
        /// </summary>
        public bool? AstrophysicalRules;
        public int Seed;
        public int StarCount = 64;
        public P2Profile Layout = P2Profile.CreateDefault();
        public MasterDesign Master;

        /// <summary>
        /// Requests astrophysical rules by default, so Validate rejects the result unless its
        /// layout uses size multipliers.
        /// </summary>
        public static NewGameSettings CreateNewGeneration()
            => CreateNewGeneration(true);

        public static NewGameSettings CreateNewGeneration(bool? astrophysicalRules)
            => new NewGameSettings
            {
                Layout = P2Profile.CreateNewGeneration(),
                AstrophysicalRules = astrophysicalRules
            };

        public static NewGameSettings CreateNaturalGeneration()
        {
            var settings = CreateNewGeneration();
            settings.Layout.PlanetaryLayout = PlanetaryLayout.CreatePeripheral(randomizeAllSizes: true);
            return settings;
        }

        /// <summary>
        /// MemberwiseClone copies the value fields; Layout and Master are cloned separately because
        /// they are references that would otherwise be shared with the original.
        /// </summary>
        public NewGameSettings Clone()
        {
            var copy = (NewGameSettings)MemberwiseClone();
            copy.Layout = Layout?.Clone();
            copy.Master = Master?.Clone();
            return copy;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure throws a
        /// TitanWorldsGenerationException that names the offending field.
        /// </summary>
        public void Validate()
        {
            // An enum field can hold an undefined value, so each allowed mode is tested
            // explicitly.
            if (Mode != GenerationMode.Simple && Mode != GenerationMode.Expert && Mode != GenerationMode.Master)
                throw new TitanWorldsGenerationException("Profile", "mode", "Choose Simple, Expert or Master mode.");
            if (Seed < 0 || Seed > MaxSeed)
                throw new TitanWorldsGenerationException("Profile", "seed", "Enter a seed from 0 to 99999999.");
            if (StarCount < MinStarCount || StarCount > MaxStarCount)
                throw new TitanWorldsGenerationException("Profile", "starCount",
                    "Choose 20 to 80 stars.");
            // The virtual anchor skips every layout and Master check; the frozen constructor
            // discards the layout anyway.
            if (VirtualAnchor)
            {
                if (Mode != GenerationMode.Simple)
                    throw new TitanWorldsGenerationException("Profile", "virtualAnchor",
                        "The experimental virtual anchor requires Simple mode with vanilla planets.");
                return;
            }
            // The layout is validated before any of its properties are read below.
            P2Profile.Validate(Layout);
            // Only an explicit true triggers this check; null and false both pass.
            if (AstrophysicalRules == true && !Layout.UsesSizeMultipliers)
                throw new TitanWorldsGenerationException("Profile", "astrophysicalRules",
                    "Astrophysical rules require an effective-radius multiplier layout.");
            // These generator stamps are accepted only inside a frozen save contract, never in a
            // new profile.
            if (Layout.UsesVariedSurface)
                throw new TitanWorldsGenerationException("Profile", "profile.generatorVersion",
                    "The varied surface generator stamp belongs to a frozen save contract.");
            if (Layout.UsesNaturalLayout)
                throw new TitanWorldsGenerationException("Profile", "profile.generatorVersion",
                    "The varied surface generator stamp belongs to a frozen save contract.");
            // A layout without multipliers must carry exactly the gen-3 stamp; for example,
            // "titanworlds-gen-1" is rejected here.
            if (!Layout.UsesSizeMultipliers && Layout.GeneratorVersionStamp != "titanworlds-gen-3")
                throw new TitanWorldsGenerationException("Profile", "profile.generatorVersion",
                    "This user profile requires a different version of Titan Worlds.");
            // Non-Master modes stop here, so a leftover Master value is never checked; freezing
            // drops it for these modes.
            if (Mode != GenerationMode.Master)
            {
                return;
            }

            if (Master == null)
                throw new TitanWorldsGenerationException("Profile", "master", "Choose a Master system template.");
            Master.Validate();
            // Both central and galaxy-wide Master designs depend on the effective-radius
            // multiplier generator.
            if ((Master.IsCentral || Master.UsesGalaxyMultiplicity) && !Layout.UsesSizeMultipliers)
                throw new TitanWorldsGenerationException(
                    "Profile",
                    "master.central",
                    "A central system requires the effective-radius multiplier generator.");
            // Every host must share the design's stamp. A host that has a planetary layout must
            // also match RandomizeAllSizes; if the design has no planetary layout, the right side
            // is null, which never equals a bool, so such a host fails.
            foreach (var host in Master.Stars)
            {
                if (host.Layout.GeneratorVersionStamp != Layout.GeneratorVersionStamp ||
                    host.Layout.PlanetaryLayout != null &&
                    host.Layout.PlanetaryLayout.RandomizeAllSizes != Layout.PlanetaryLayout?.RandomizeAllSizes)
                    throw new TitanWorldsGenerationException(
                        "Profile", "master.layout.generatorVersion",
                        "All hosts must use the same legacy-radius or multiplier semantics as this design.");
            }
            if (Layout.PlanetaryLayout != null)
            {
                // The first Master host is treated as the starting system, and its layout is
                // validated with the birth-host rules.
                var birthHost = Master.Stars[0].Layout.PlanetaryLayout;
                P2Profile.Require(birthHost != null, "master.birth",
                    "Choose the exact starting system layout.");
                birthHost.Validate(requireBirthHost: true, birthTerrestrial: true);
            }
        }

        /// <summary>
        /// Validate runs first, so the frozen copy always reflects settings that passed every
        /// check.
        /// </summary>
        public FrozenNewGameSettings Freeze()
        {
            Validate();
            return new FrozenNewGameSettings(this);
        }
    }

    /// <summary>
    /// Immutable creation-time configuration.
    /// </summary>
    public sealed class FrozenNewGameSettings
    {
        /// <summary>
        /// Private copies that are exposed only through the Copy methods, so callers cannot change
        /// the frozen state.
        /// </summary>
        private readonly P2Profile layout;
        private readonly MasterDesign master;

        /// <summary>
        /// Derives the effective flags from the settings. For example, VirtualAnchor forces
        /// Expanded and UsesAstrophysicalRules to false. Simple mode with Expanded off and
        /// AstrophysicalRules true also yields false, because astrophysical rules need Expanded or
        /// Master mode.
        /// </summary>
        internal FrozenNewGameSettings(NewGameSettings settings)
        {
            Mode = settings.Mode;
            VirtualAnchor = settings.VirtualAnchor;
            Expanded = !VirtualAnchor && settings.Expanded;
            UsesAstrophysicalRules = !VirtualAnchor && (Expanded || settings.Mode == GenerationMode.Master) &&
                                     settings.AstrophysicalRules == true;
            Seed = settings.Seed;
            StarCount = settings.StarCount;
            layout = VirtualAnchor ? P2Profile.CreateDefault() : settings.Layout.Clone();
            // The Master design is kept only in Master mode, so it is null for every other mode.
            master = Mode == GenerationMode.Master ? settings.Master.Clone() : null;
        }

        public GenerationMode Mode { get; }
        public bool Expanded { get; }
        public bool VirtualAnchor { get; }
        public bool UsesAstrophysicalRules { get; }
        public int Seed { get; }
        public int StarCount { get; }
        /// <summary>
        /// True only for a non-central Master design with more than one host star.
        /// </summary>
        public bool RequiresMovingStars
            => master != null && !master.IsCentral && master.Stars.Length > 1;
        internal bool UsesSizeMultipliers => layout.UsesSizeMultipliers;
        /// <summary>
        /// The only member that can still be set after freezing.
        /// </summary>
        internal string CentralPreviewFingerprint { get; set; }

        /// <summary>
        /// Each call returns a fresh clone, so callers can edit the result freely.
        /// </summary>
        public P2Profile CopyLayout() => layout.Clone();
        public MasterDesign CopyMaster() => master?.Clone();
    }
}
