/*
 * Draws and records the companion stars of one star system from the galaxy seed, so the same
 * galaxy always gets the same companions. Sample builds a contract from a live star, and FromJson
 * rebuilds one from a saved record; both fix the star count in the constructor. All seeds come
 * from one derivation keyed by galaxy seed, host id, a stream number (1 count, 2 type, 3 phase, 4
 * stellar) and an ordinal. FromJson accepts a record only if re-sampling and re-serializing it
 * reproduce that record exactly. It also needs Central attached before CheckDraw or ToJson can
 * pass.
 */
using System;
using System.Linq;
using TitanWorlds.Diagnostics;
using TitanWorlds.Generation;

namespace TitanWorlds.Models
{
 internal sealed class GalacticSystemContract
 {
  /// <summary>
  /// Bounds PairingAttempt when MayRefitPairing holds. Otherwise the attempt must stay 0.
  /// </summary>
  internal const int MaximumPairingAttempts = 24;

  private readonly int _galaxySeed;
  private readonly bool _coeval;

  /// <summary>
  /// The birth host (id 1) always takes the full master star count. Every other host samples its
  /// count from the galaxy seed and primary traits, capped at maximum.
  /// </summary>
  private GalacticSystemContract(int galaxySeed, int hostId, int nativeSeed,
   EStarType type, ESpectrType spectrum, float mass, float dysonLumino,
   int maximum, bool coeval)
  {
   _galaxySeed = galaxySeed;
   _coeval = coeval;
   HostId = hostId;
   NativeSeed = nativeSeed;
   PrimaryType = type;
   PrimarySpectrum = spectrum;
   PrimaryMass = mass;
   PrimaryDysonLumino = dysonLumino;
   Count = IsBirth ? maximum :
    GalacticMultiplicity.SampleCount(galaxySeed, hostId, type, spectrum,
     mass, maximum);
  }

  internal int HostId { get; }
  internal int NativeSeed { get; }
  internal int Count { get; }
  internal EStarType PrimaryType { get; }
  internal ESpectrType PrimarySpectrum { get; }
  internal float PrimaryMass { get; }
  internal float PrimaryDysonLumino { get; }
  internal bool IsBirth { get { return HostId == 1; } }

  /// <summary>
  /// Only a coeval non-birth system with at least one companion may retry pairing with a new
  /// attempt number.
  /// </summary>
  internal bool MayRefitPairing
  {
   get { return _coeval && !IsBirth && Count > 1; }
  }

  internal int PairingAttempt { get; set; }

  internal string Path
  {
   get { return "galactic.host[" + HostId + "]"; }
  }

  internal CentralMultiStarContract Central { get; set; }

  internal StellarEvolution Evolution
  {
   // Recomputed on every read from the primary type and whatever Central is attached at that
   // moment.
   get { return StellarEvolutionRules.ForHost(PrimaryType, Central); }
  }

  internal bool AutoFit(P2Contract world)
  {
   // Non-birth systems always auto-fit central orbits. Only the birth system follows the master
   // design's setting.
   return !IsBirth || world.Master.AutoFitCentralOrbits;
  }

  internal int PhaseSeed { get { return Seed(3); } }

  internal int StellarSeed(int ordinal)
  {
   return Seed(4, PairingOrdinal(ordinal));
  }

  /// <summary>
  /// Gives each attempt its own block of four ordinals, so attempt 2 with ordinal 3 uses ordinal
  /// 11.
  /// </summary>
  private int PairingOrdinal(int ordinal)
  {
   return PairingAttempt * 4 + ordinal;
  }

  private int Seed(int stream, int ordinal = 0)
  {
   return GalacticMultiplicity.DeriveSeed(_galaxySeed, HostId,
    stream, ordinal);
  }

  internal static GalacticSystemContract Sample(StarData host,
   P2Contract world)
  {
   return new GalacticSystemContract(world.Input.Seed, host.id,
    host.seed, host.type, host.spectr, host.mass, host.dysonLumino,
    world.Master.Stars.Length, world.UsesAstrophysicalRules);
  }

  /// <summary>
  /// The birth system returns the world's master design object itself. Other systems get a fresh
  /// template of Count stars, in which star 0 is the primary and stars 1 to Count-1 get drawn
  /// companion types. Coeval draws use the pairing ordinal and the primary's type, spectrum and
  /// mass; other draws use only the plain ordinal.
  /// </summary>
  internal MasterDesign CreateDesign(P2Contract world)
  {
   if (IsBirth)
   {
    return world.Master;
   }
   MasterDesign design = MasterDesign.CreateGalacticTemplate(Count);
   foreach (MasterStar star in design.Stars)
   {
    star.Layout = world.Profile;
   }
   for (int ordinal = 1; ordinal < Count; ordinal++)
   {
    MasterStar star = design.Stars[ordinal];
    if (!_coeval)
    {
     var draw = GalacticMultiplicity.SampleCompanion(_galaxySeed,
      HostId, ordinal);
     star.StellarType = draw.Item1;
     star.Spectrum = draw.Item2;
    }
    else
    {
     var draw = GalacticMultiplicity.SampleCompanion(_galaxySeed,
      HostId, PairingOrdinal(ordinal), PrimaryType, PrimarySpectrum,
      PrimaryMass);
     star.StellarType = draw.Item1;
     star.Spectrum = draw.Item2;
    }
   }
   return design;
  }

  /// <summary>
  /// Count 1 must have no Central, and Count above 1 needs a Central with exactly Count members.
  /// Member 0 of Central must then match the native primary field for field.
  /// </summary>
  internal void CheckDraw(int galaxySeed, int maximum)
  {
   P2Contract.Require(Count >= 1 && Count <= maximum &&
    _galaxySeed == galaxySeed &&
    PairingAttempt >= 0 &&
    PairingAttempt < (MayRefitPairing ? MaximumPairingAttempts : 1) &&
    Enum.IsDefined(typeof(EStarType), PrimaryType) &&
    Enum.IsDefined(typeof(ESpectrType), PrimarySpectrum) &&
    float.IsFinite(PrimaryMass) && PrimaryMass > 0f &&
    float.IsFinite(PrimaryDysonLumino) && PrimaryDysonLumino > 0f &&
    (Count != 1 || Central == null) &&
    (Count <= 1 || Central != null &&
     Central.Members.Length == Count),
    Path, "The native primary, draw or central hierarchy is invalid.");
   if (Central != null)
   {
    CentralStarMember root = Central.Members[0];
    P2Contract.Require(root.Seed == NativeSeed && root.Type == PrimaryType &&
     root.Spectr == PrimarySpectrum && root.Mass == PrimaryMass &&
     root.DysonLumino == PrimaryDysonLumino, Path,
     "The central hierarchy does not belong to this native primary.");
   }
  }

  /// <summary>
  /// Builds the canonical record of everything drawn, without Central or evolution. It holds one
  /// entry per companion with its stellar seed. Non-birth systems also store the type seed and
  /// count seed. The pairing attempt appears only when refitting is allowed, and the phase seed
  /// only when there are companions.
  /// </summary>
  private JsonValue DrawJson()
  {
   JsonValue companions = JsonValue.Array();
   for (int ordinal = 1; ordinal < Count; ordinal++)
   {
    JsonValue companion = JsonValue.Object()
     .Add("native", JsonValue.Number(StellarSeed(ordinal)));
    if (!IsBirth)
    {
     companion.Add("type", JsonValue.Number(_coeval ?
      GalacticMultiplicity.CoevalTypeSeed(_galaxySeed, HostId,
       PairingOrdinal(ordinal)) : Seed(2, ordinal)));
    }
    companions.Items.Add(companion);
   }
   JsonValue value = JsonValue.Object()
    .Add("hostId", JsonValue.Number(HostId))
    .Add("nativeSeed", JsonValue.Number(NativeSeed))
    .Add("primaryType", JsonValue.Number((int)PrimaryType))
    .Add("primarySpectrum", JsonValue.Number((int)PrimarySpectrum))
    .Add("primaryMass", JsonValue.Number(PrimaryMass))
    .Add("primaryDysonLumino", JsonValue.Number(PrimaryDysonLumino))
    .Add("initialCount", JsonValue.Number(Count))
    .Add("companionSeeds", companions);
   if (!IsBirth)
   {
    value.Add("countSeed", JsonValue.Number(Seed(1)));
   }
   if (MayRefitPairing)
   {
    value.Add("pairingAttempt", JsonValue.Number(PairingAttempt));
   }
   if (Count > 1)
   {
    value.Add("phaseSeed", JsonValue.Number(PhaseSeed));
   }
   return value;
  }

  internal bool HasSameDraw(GalacticSystemContract other)
  {
   // Compares compact JSON text, so two contracts match only when every recorded draw field is
   // equal.
   return other != null &&
    DrawJson().ToJson(false) == other.DrawJson().ToJson(false);
  }

  internal JsonValue ToJson()
  {
   JsonValue value = DrawJson();
   if (_coeval)
   {
    value.Add("evolution", JsonValue.Number((byte)Evolution));
   }
   if (Central != null)
   {
    value.Add("central", Central.ToJson());
   }
   return value;
  }

  internal static GalacticSystemContract FromJson(JsonValue doc,
   P2Contract world)
  {
   // Re-sampling from the recorded primary must give back the recorded initialCount.
   GalacticSystemContract contract = new GalacticSystemContract(
    world.Input.Seed, doc.Get("hostId").AsInt(),
    doc.Get("nativeSeed").AsInt(),
    (EStarType)doc.Get("primaryType").AsInt(),
    (ESpectrType)doc.Get("primarySpectrum").AsInt(),
    (float)doc.Get("primaryMass").AsDouble(),
    (float)doc.Get("primaryDysonLumino").AsDouble(),
    world.Master.Stars.Length,
    world.UsesAstrophysicalRules);
   P2Contract.Require(contract.Count == doc.Get("initialCount").AsInt(),
    contract.Path, "The frozen count differs from the recorded draw.");
   if (contract.MayRefitPairing)
   {
    contract.PairingAttempt = doc.Get("pairingAttempt").AsInt();
    P2Contract.Require(contract.PairingAttempt >= 0 &&
     contract.PairingAttempt < MaximumPairingAttempts, contract.Path,
     "The frozen pairing attempt is outside the coeval budget.");
   }
   if (contract.Count > 1)
   {
    // Central is rebuilt against a freshly created design and phase seed, so it is tied to this
    // draw rather than trusted from the record.
    contract.Central = CentralMultiStarContract.FromJson(
     doc.Get("central"), contract.CreateDesign(world),
     contract.PhaseSeed, contract.AutoFit(world), contract.Path,
     !contract.IsBirth);
   }
   contract.CheckDraw(world.Input.Seed, world.Master.Stars.Length);
   // Any field whose re-serialized value differs from the record's fails this check.
   P2Contract.Require(contract.ToJson().ToJson(false) == doc.ToJson(false),
    contract.Path, "The frozen seeds or fields differ from the recorded draw.");
   return contract;
  }
 }
}
