/*
 * Produces a deep copy of a Spansh StarSystem, so a caller can change the copy without touching
 * the source. The public Clone extension builds the system first. It then walks bodies and
 * stations through private per-type helpers. Each helper returns null for null input, copies
 * scalar fields, rebuilds lists and dictionaries, and recurses into nested objects. CloneStation
 * leaves back-references unset, so its callers fill in System, and for body stations also Body,
 * after each copy. The clone's station topology snapshot is refreshed only after its bodies and
 * stations are attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EDDBInfo.Models.Spansh
{
	/// <summary>
	/// Deep cloning helpers for Spansh models.
	/// </summary>
	public static class SpanshModelsHelpers
	{
		/// <summary>
		/// Creates a deep clone of a Spansh StarSystem (and its bodies/stations)
		/// so that subsequent mutations do not affect the original.
		/// </summary>
		public static StarSystem Clone( this StarSystem source )
		{
			if( source == null )
				return null;

			// Collections are rebuilt rather than shared. Factions and PowerConflictProgress are
			// re-created element by element, while Powers and Timestamps are copied into new
			// containers whose items are strings and DateTime values. Bodies and Stations are left
			// out of this initializer because their copies need the new system as a
			// back-reference, which exists only once the initializer finishes.
			var clone = new StarSystem
			{
				Allegiance = source.Allegiance,
				BodyCount = source.BodyCount,
				ControllingFaction = CloneFaction( source.ControllingFaction ),
				ControllingPower = source.ControllingPower,
				Coords = source.Coords?.Clone(),
				DataSource = source.DataSource,
				Date = source.Date,
				Factions = source.Factions?.Select( CloneFaction ).ToList(),
				Government = source.Government,
				Id64 = source.Id64,
				Name = source.Name,
				Population = source.Population,
				PowerConflictProgress = source.PowerConflictProgress?.Select( ClonePowerConflictProgress ).ToList(),
				PowerState = source.PowerState,
				PowerStateControlProgress = source.PowerStateControlProgress,
				PowerStateReinforcement = source.PowerStateReinforcement,
				PowerStateUndermining = source.PowerStateUndermining,
				Powers = source.Powers != null ? new List<string>( source.Powers ) : null,
				PrimaryEconomy = source.PrimaryEconomy,
				SecondaryEconomy = source.SecondaryEconomy,
				Security = source.Security,
				Stations = null, // stations are cloned below and assigned explicitly
				Timestamps = source.Timestamps != null ? new Dictionary<string, DateTime>( source.Timestamps ) : null,
			};

			// Bodies: clone each body and set its System back-ref
			if( source.Bodies != null )
			{
				// Passing clone lets each body set its System to the new system rather than the
				// source, and the body hands the same reference to its own stations.
				clone.Bodies = source.Bodies.Select( b => CloneBody( b, clone ) ).ToList();
			}

			// Stations: clone and set System back-ref
			if( source.Stations != null )
			{
				// These are the system-level stations, copied apart from the ones listed under
				// bodies. Each copy gets the new system as its parent and keeps whatever Body
				// CloneStation left. A station object reached through both lists becomes two
				// distinct copies.
				clone.Stations = source.Stations.Select( s =>
				{
					var cs = CloneStation( s );
					cs.System = clone;
					return cs;
				} ).ToList();
			}

			// Refresh the station topology snapshot on the clone.
			clone.RefreshStationTopologySnapshot();

			return clone;
		}

		/// <summary>
		/// Copies a body for the given parent system. Parents entries are rebuilt as new Edsm
		/// Parent objects with only Type and BodyId, and AtmosphereComposition, Materials and
		/// Timestamps go into fresh dictionaries.
		/// </summary>
		private static Body CloneBody( Body src, StarSystem parentSystem )
		{
			if( src == null ) return null;

			var clone = new Body
			{
				AbsoluteMagnitude = src.AbsoluteMagnitude,
				Age = src.Age,
				AxialTilt = src.AxialTilt,
				Belts = src.Belts?.Select( CloneRing ).ToList(),
				BodyId = src.BodyId,
				DistanceToArrival = src.DistanceToArrival,
				Id64 = src.Id64,
				Luminosity = src.Luminosity,
				MainStar = src.MainStar,
				Name = src.Name,
				RotationalPeriod = src.RotationalPeriod,
				Rings = src.Rings?.Select( CloneRing ).ToList(),
				SolarMasses = src.SolarMasses,
				SolarRadius = src.SolarRadius,
				SpectralClass = src.SpectralClass,
				Stations = null, // stations are cloned below and assigned explicitly
				SubType = src.SubType,
				SurfaceTemperature = src.SurfaceTemperature,
				SurfacePressure = src.SurfacePressure,
				Timestamps = src.Timestamps != null ? new Dictionary<string, string>( src.Timestamps ) : null,
				Type = src.Type,
				UpdateTime = src.UpdateTime,
				ArgOfPeriapsis = src.ArgOfPeriapsis,
				AscendingNode = src.AscendingNode,
				AtmosphereType = src.AtmosphereType,
				AtmosphereComposition = src.AtmosphereComposition != null ? new Dictionary<string, double>( src.AtmosphereComposition ) : null,
				EarthMasses = src.EarthMasses,
				Gravity = src.Gravity,
				IsLandable = src.IsLandable,
				Materials = src.Materials != null ? new Dictionary<string, double>( src.Materials ) : null,
				MeanAnomaly = src.MeanAnomaly,
				OrbitalEccentricity = src.OrbitalEccentricity,
				OrbitalInclination = src.OrbitalInclination,
				OrbitalPeriod = src.OrbitalPeriod,
				Parents = src.Parents?.Select( p => new EDDBInfo.Models.Edsm.Parent { Type = p.Type, BodyId = p.BodyId } ).ToList(),
				Radius = src.Radius,
				RotationalPeriodTidallyLocked = src.RotationalPeriodTidallyLocked,
				SemiMajorAxis = src.SemiMajorAxis,
				Signals = CloneSignals( src.Signals ),
				SolidComposition = CloneSolidComposition( src.SolidComposition ),
				TerraformingState = src.TerraformingState,
				VolcanismType = src.VolcanismType,
				ReserveLevel = src.ReserveLevel,
				System = parentSystem,
			};

			// Stations on body: clone with both body and system back-refs
			if( src.Stations != null )
			{
				// Each body station gets both back-references: Body points to this new body and
				// System to the parent system passed in, so neither refers to the source graph.
				clone.Stations = src.Stations.Select( s =>
				{
					var cs = CloneStation( s );
					cs.Body = clone;
					cs.System = parentSystem;
					return cs;
				} ).ToList();
			}

			return clone;
		}

		/// <summary>
		/// Copies a station's own data, rebuilds the Economies and Services containers, and clones
		/// pads, market, outfitting and shipyard through their helpers. Body and System are not set
		/// here; Clone assigns System, and CloneBody assigns both.
		/// </summary>
		private static Station CloneStation( Station src )
		{
			if( src == null ) return null;

			var clone = new Station
			{
				Allegiance = src.Allegiance,
				ControllingFaction = src.ControllingFaction,
				ControllingFactionState = src.ControllingFactionState,
				DistanceToArrival = src.DistanceToArrival,
				Economies = src.Economies != null ? new Dictionary<string, double>( src.Economies ) : null,
				Government = src.Government,
				Id = src.Id,
				CarrierDockingAccess = src.CarrierDockingAccess,
				CarrierName = src.CarrierName,
				LandingPads = CloneLandingPads( src.LandingPads ),
				Latitude = src.Latitude,
				Longitude = src.Longitude,
				Market = CloneMarket( src.Market ),
				Name = src.Name,
				PrimaryEconomy = src.PrimaryEconomy,
				Services = src.Services != null ? new List<string>( src.Services ) : null,
				Type = src.Type,
				UpdateTime = src.UpdateTime,
				Outfitting = CloneOutfitting( src.Outfitting ),
				Shipyard = CloneShipyard( src.Shipyard ),
				State = src.State,
			};

			return clone;
		}

		/// <summary>
		/// Used for both the Belts and the Rings of a body; each ring's Signals are deep-copied
		/// too.
		/// </summary>
		private static Ring CloneRing( Ring src )
		{
			if( src == null ) return null;

			return new Ring
			{
				Id64 = src.Id64,
				InnerRadius = src.InnerRadius,
				Mass = src.Mass,
				Name = src.Name,
				OuterRadius = src.OuterRadius,
				Signals = CloneSignals( src.Signals ),
				Type = src.Type,
			};
		}

		/// <summary>
		/// Genuses and SignalsMap go into new containers; their string and long entries need no
		/// further copying.
		/// </summary>
		private static Signals CloneSignals( Signals src )
		{
			if( src == null ) return null;

			return new Signals
			{
				Genuses = src.Genuses != null ? new List<string>( src.Genuses ) : null,
				SignalsMap = src.SignalsMap != null ? new Dictionary<string, long>( src.SignalsMap ) : null,
				UpdateTime = src.UpdateTime,
			};
		}

		private static LandingPads CloneLandingPads( LandingPads src )
		{
			if( src == null ) return null;

			return new LandingPads
			{
				Large = src.Large,
				Medium = src.Medium,
				Small = src.Small,
			};
		}

		/// <summary>
		/// Commodities are cloned one by one and ProhibitedCommodities is copied into a new list,
		/// so editing either on the clone leaves the source market unchanged.
		/// </summary>
		private static Market CloneMarket( Market src )
		{
			if( src == null ) return null;

			return new Market
			{
				Commodities = src.Commodities?.Select( CloneCommodity ).ToList(),
				ProhibitedCommodities = src.ProhibitedCommodities != null ? new List<string>( src.ProhibitedCommodities ) : null,
				UpdateTime = src.UpdateTime,
			};
		}

		private static Commodity CloneCommodity( Commodity src )
		{
			if( src == null ) return null;

			return new Commodity
			{
				BuyPrice = src.BuyPrice,
				Category = src.Category,
				CommodityId = src.CommodityId,
				Demand = src.Demand,
				Name = src.Name,
				SellPrice = src.SellPrice,
				Supply = src.Supply,
				Symbol = src.Symbol,
			};
		}

		/// <summary>
		/// Each module goes through CloneModule, so a null entry in Modules stays null in the copy.
		/// </summary>
		private static Outfitting CloneOutfitting( Outfitting src )
		{
			if( src == null ) return null;

			return new Outfitting
			{
				Modules = src.Modules?.Select( CloneModule ).ToList(),
				UpdateTime = src.UpdateTime,
			};
		}

		private static Module CloneModule( Module src )
		{
			if( src == null ) return null;

			return new Module
			{
				Category = src.Category,
				Class = src.Class,
				ModuleId = src.ModuleId,
				Name = src.Name,
				Rating = src.Rating,
				Symbol = src.Symbol,
				Ship = src.Ship,
			};
		}

		/// <summary>
		/// Each ship goes through CloneShip, so a null entry in Ships stays null in the copy.
		/// </summary>
		private static Shipyard CloneShipyard( Shipyard src )
		{
			if( src == null ) return null;

			return new Shipyard
			{
				Ships = src.Ships?.Select( CloneShip ).ToList(),
				UpdateTime = src.UpdateTime,
			};
		}

		private static Ship CloneShip( Ship src )
		{
			if( src == null ) return null;

			return new Ship
			{
				Name = src.Name,
				ShipId = src.ShipId,
				Symbol = src.Symbol,
			};
		}

		private static SolidComposition CloneSolidComposition( SolidComposition src )
		{
			if( src == null ) return null;

			return new SolidComposition
			{
				Ice = src.Ice,
				Metal = src.Metal,
				Rock = src.Rock,
			};
		}

		private static PowerConflictProgress ClonePowerConflictProgress( PowerConflictProgress src )
		{
			if( src == null ) return null;

			return new PowerConflictProgress
			{
				Power = src.Power,
				Progress = src.Progress,
			};
		}

		/// <summary>
		/// Rebuilds a faction together with its War, Alliance and Enemy sub-objects. It serves both
		/// ControllingFaction and every Factions entry, so the copies are separate objects even
		/// when the source shares one.
		/// </summary>
		private static Faction CloneFaction( Faction src )
		{
			if( src == null ) return null;

			return new Faction
			{
				Name = src.Name,
				Allegiance = src.Allegiance,
				Government = src.Government,
				State = src.State,
				Power = src.Power,
				Activity = src.Activity,
				Influence = src.Influence,
				Prestige = src.Prestige,
				Size = src.Size,
				HomeSystem = src.HomeSystem,
				FactionId = src.FactionId,
				War = CloneWar( src.War ),
				Alliance = CloneAlliance( src.Alliance ),
				Enemy = CloneEnemy( src.Enemy ),
			};
		}

		/// <summary>
		/// War, Alliance and Enemy have the same shape, and each copy takes every field of its
		/// type, including the counterpart faction name.
		/// </summary>
		private static War CloneWar( War src )
		{
			if( src == null ) return null;

			return new War
			{
				FactionId = src.FactionId,
				State = src.State,
				Status = src.Status,
				Strength = src.Strength,
				OpposingStrength = src.OpposingStrength,
				VictoryPoints = src.VictoryPoints,
				EnemyFaction = src.EnemyFaction,
			};
		}

		private static Alliance CloneAlliance( Alliance src )
		{
			if( src == null ) return null;

			return new Alliance
			{
				FactionId = src.FactionId,
				State = src.State,
				Status = src.Status,
				Strength = src.Strength,
				OpposingStrength = src.OpposingStrength,
				VictoryPoints = src.VictoryPoints,
				AllyFaction = src.AllyFaction,
			};
		}

		private static Enemy CloneEnemy( Enemy src )
		{
			if( src == null ) return null;

			return new Enemy
			{
				FactionId = src.FactionId,
				State = src.State,
				Status = src.Status,
				Strength = src.Strength,
				OpposingStrength = src.OpposingStrength,
				VictoryPoints = src.VictoryPoints,
				EnemyFaction = src.EnemyFaction,
			};
		}
	}
}
