/*
 * Holds every input and derived value of one road culvert and turns them into 3D solids in a fixed
 * sequence. PrepareGeometry fills lengths, inverts, skew, corner points and wing-wall angles,
 * either by intersecting the centerline with the alignment, road edges and daylight lines or from
 * manual values. CreateCulvertBody then builds the barrel and two head-plane regions in a local
 * frame whose origin is the culvert center and whose +Y side is downstream. CreateFaces,
 * CreateExitStructure and CreateEntranceStructure add headwalls, wing walls and floors from those
 * regions and corners. The RotateAndMove methods turn the local solids and flow arrows onto the
 * real direction and move them to the center point. The Culvert object is the only state passed
 * between steps, so they must run in the order used by the two CreateFinalized methods;
 * BuildCulvertMetadata then flattens the result into string pairs.
 */
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using Polyline3d = Autodesk.AutoCAD.DatabaseServices.Polyline3d;
namespace CulvertBuilder
{
/// <summary>
/// Settings live in nested data objects that the static build methods read and overwrite in place,
/// so a single instance carries a culvert from raw input to finished solids and metadata.
/// </summary>
public class Culvert
{
		public enum PreparationMode
		{
			Automatic,
			Manual
		}

		/// <summary>
		/// Every solid starts as an empty Solid3d, so the build steps can unite parts into
		/// EntranceBody and ExitBody without creating them first; CulvertBody, the faces, walls and
		/// floors are replaced outright by the build steps.
		/// </summary>
		public class CulvertComponents
		{
			private Solid3d _CulvertBody = new Solid3d();

			/// <summary>
			/// Written to the metadata as a handle only when IsValid; otherwise the text "null" is
			/// stored.
			/// </summary>
			private ObjectId _SettingOutId;

			/// <summary>
			/// Upstream head-plane rectangle made by CreateCulvertBody; it trims the barrel there
			/// and CreateFaces extrudes it into the upstream headwall.
			/// </summary>
			private Region _UsRegion = new Region();

			/// <summary>
			/// Downstream counterpart of UsRegion, used the same way at the downstream end.
			/// </summary>
			private Region _DsRegion = new Region();

			private Solid3d _WallDsRight = new Solid3d();

			private Solid3d _WallDsLeft = new Solid3d();

			private Solid3d _WallUsRight = new Solid3d();

			private Solid3d _WallUsLeft = new Solid3d();

			private Solid3d _FloorUs = new Solid3d();

			private Solid3d _FloorDs = new Solid3d();

			private Solid3d _FaceUs = new Solid3d();

			private Solid3d _FaceDs = new Solid3d();

			private Solid3d _EntranceBody = new Solid3d();

			private Solid3d _ExitBody = new Solid3d();

			/// <summary>
			/// Untrimmed barrel kept after trimming: the box shell lengthened 1000 units at each
			/// end with its cells cut out, or the united pipes. CreateFaces subtracts it from the
			/// headwall slabs.
			/// </summary>
			private Solid3d _DummyBody = new Solid3d();

			/// <summary>
			/// Rotated and moved output: the barrel solid or solids followed by three flow arrows.
			/// BuildCulvertMetadata records the handles of the entries that are non-null and not
			/// erased.
			/// </summary>
			private List<Entity> _FinalCulvert = new List<Entity>();

			/// <summary>
			/// Filled from FinalCulvert through GetObjectIdsFromEntities as the last step of either
			/// CreateFinalized method.
			/// </summary>
			private List<ObjectId> _CulvertId = new List<ObjectId>();

			public Solid3d CulvertBody
			{
				get
				{
					return _CulvertBody;
				}
				set
				{
					_CulvertBody = value;
				}
			}

			public Region UsRegion
			{
				get
				{
					return _UsRegion;
				}
				set
				{
					_UsRegion = value;
				}
			}

			public Region DsRegion
			{
				get
				{
					return _DsRegion;
				}
				set
				{
					_DsRegion = value;
				}
			}

			public Solid3d WallDsRight
			{
				get
				{
					return _WallDsRight;
				}
				set
				{
					_WallDsRight = value;
				}
			}

			public Solid3d WallDsLeft
			{
				get
				{
					return _WallDsLeft;
				}
				set
				{
					_WallDsLeft = value;
				}
			}

			public Solid3d WallUsRight
			{
				get
				{
					return _WallUsRight;
				}
				set
				{
					_WallUsRight = value;
				}
			}

			public Solid3d WallUsLeft
			{
				get
				{
					return _WallUsLeft;
				}
				set
				{
					_WallUsLeft = value;
				}
			}

			public Solid3d FloorUs
			{
				get
				{
					return _FloorUs;
				}
				set
				{
					_FloorUs = value;
				}
			}

			public Solid3d FloorDs
			{
				get
				{
					return _FloorDs;
				}
				set
				{
					_FloorDs = value;
				}
			}

			public Solid3d FaceUs
			{
				get
				{
					return _FaceUs;
				}
				set
				{
					_FaceUs = value;
				}
			}

			public Solid3d FaceDs
			{
				get
				{
					return _FaceDs;
				}
				set
				{
					_FaceDs = value;
				}
			}

			public Solid3d EntranceBody
			{
				get
				{
					return _EntranceBody;
				}
				set
				{
					_EntranceBody = value;
				}
			}

			public Solid3d ExitBody
			{
				get
				{
					return _ExitBody;
				}
				set
				{
					_ExitBody = value;
				}
			}

			public Solid3d DummyBody
			{
				get
				{
					return _DummyBody;
				}
				set
				{
					_DummyBody = value;
				}
			}

			public List<Entity> FinalCulvert
			{
				get
				{
					return _FinalCulvert;
				}
				set
				{
					_FinalCulvert = value;
				}
			}

			public List<ObjectId> CulvertId
			{
				get
				{
					return _CulvertId;
				}
				set
				{
					_CulvertId = value;
				}
			}

			public ObjectId SettingOutId
			{
				get
				{
					return _SettingOutId;
				}
				set
				{
					_SettingOutId = value;
				}
			}
		}

		/// <summary>
		/// Default inverts of 100 and 99 give a fall of 1 over the default TotalLength of 40.
		/// Preparation overwrites these values.
		/// </summary>
		public class ElevationData
		{
			private double _Ts_USIL = 100.0;

			private double _Ts_DSIL = 99.0;

			private double _Rs_USIL = 100.0;

			private double _Rs_DSIL = 99.0;

			private double _Ss = 0.025;

			private double _Aslope;

			private double _Cs_USIL;

			private double _Cs_DSIL;

			private double _Cs_Av;

			/// <summary>
			/// Upstream invert. Automatic preparation sets it to the higher daylight intersection
			/// elevation; manual preparation keeps the entered value.
			/// </summary>
			public double USIL
			{
				get
				{
					return _Ts_USIL;
				}
				set
				{
					_Ts_USIL = value;
				}
			}

			/// <summary>
			/// Downstream invert: the lower daylight intersection in automatic mode, the entered
			/// value in manual mode.
			/// </summary>
			public double DSIL
			{
				get
				{
					return _Ts_DSIL;
				}
				set
				{
					_Ts_DSIL = value;
				}
			}

			/// <summary>
			/// Daylight elevation on the upstream side. It is the higher daylight hit in automatic
			/// mode and a copy of USIL in manual mode.
			/// </summary>
			public double DL_USIL
			{
				get
				{
					return _Rs_USIL;
				}
				set
				{
					_Rs_USIL = value;
				}
			}

			public double DL_DSIL
			{
				get
				{
					return _Rs_DSIL;
				}
				set
				{
					_Rs_DSIL = value;
				}
			}

			/// <summary>
			/// Elevation difference between the two daylight hits divided by their 3D distance. The
			/// 0.025 default stays until automatic preparation runs.
			/// </summary>
			public double TotalDLSlope
			{
				get
				{
					return _Ss;
				}
				set
				{
					_Ss = value;
				}
			}

			/// <summary>
			/// Degrees of atan(TotalDLSlope), or exactly 0 when that slope is 0.
			/// </summary>
			public double AngleDLSlope
			{
				get
				{
					return _Aslope;
				}
				set
				{
					_Aslope = value;
				}
			}

			/// <summary>
			/// Road-edge elevation minus the barrel top (invert + Rise + Ts_top for a box, invert +
			/// Diameter + Ts_pipe for a pipe) on the upstream side. Manual preparation sets it to
			/// 0.
			/// </summary>
			public double Cover_US
			{
				get
				{
					return _Cs_USIL;
				}
				set
				{
					_Cs_USIL = value;
				}
			}

			public double Cover_DS
			{
				get
				{
					return _Cs_DSIL;
				}
				set
				{
					_Cs_DSIL = value;
				}
			}

			/// <summary>
			/// Mean of Cover_US and Cover_DS in automatic mode; 0 in manual mode.
			/// </summary>
			public double Cover_Av
			{
				get
				{
					return _Cs_Av;
				}
				set
				{
					_Cs_Av = value;
				}
			}
		}

		public class EntitiesData
		{
			/// <summary>
			/// Target of the final move: the local origin of all built solids is carried to this
			/// point.
			/// </summary>
			private Point3d _Pt_Culvert_Mid = Point3d.Origin;

			private Entity _Cn_Line;

			/// <summary>
			/// When null, automatic preparation stores a placeholder text instead of a station, and
			/// manual preparation uses "0+000.000".
			/// </summary>
			private Alignment _Alignment;

			private Entity _RoadEdge1;

			private Entity _RoadEdge2;

			private Entity _Daylight1;

			private Entity _Daylight2;

			/// <summary>
			/// The four wing-wall construction lines and the corner outline in local coordinates,
			/// before rotation.
			/// </summary>
			private List<Entity> _DummyLines = new List<Entity>();

			/// <summary>
			/// Four plan corners at the head planes, in the order downstream +X side, upstream +X
			/// side, upstream −X side, downstream −X side, with Z at DSIL or USIL. The wing walls
			/// start from these corners: [0] and [3] downstream, [1] and [2] upstream.
			/// </summary>
			private Point3dCollection _CulvertExtent = new Point3dCollection();

			/// <summary>
			/// The wing-wall lines and outline after rotation and the move to the center point;
			/// their first four entries were intersected with the daylight lines.
			/// </summary>
			private List<Entity> _MovedRotatedEntities = new List<Entity>();

			private Entity _SettingOut;

			/// <summary>
			/// Plan direction of the culvert in world coordinates. The flow arrows are rotated onto
			/// it.
			/// </summary>
			private Vector3d _CulvertVector = new Vector3d(1.0, 0.0, 0.0);

			/// <summary>
			/// World direction that the local +Y side is turned onto in automatic mode. In manual
			/// mode it is the centerline direction turned 90° counterclockwise about Z.
			/// </summary>
			private Vector3d _NormalVector = new Vector3d(0.0, 1.0, 0.0);

			/// <summary>
			/// Local direction that rotations start from. Automatic preparation sets it to +Y;
			/// manual preparation sets it to +Y turned by −SkewOut.
			/// </summary>
			private Vector3d _DummyVector = new Vector3d(1.0, 0.0, 0.0);

			public Point3d CulvertCenterPoint
			{
				get
				{
					return _Pt_Culvert_Mid;
				}
				set
				{
					_Pt_Culvert_Mid = value;
				}
			}

			public Entity CulvertCenterLine
			{
				get
				{
					return _Cn_Line;
				}
				set
				{
					_Cn_Line = value;
				}
			}

			public Alignment Alignment
			{
				get
				{
					return _Alignment;
				}
				set
				{
					_Alignment = value;
				}
			}

			public Entity RoadEdge1
			{
				get
				{
					return _RoadEdge1;
				}
				set
				{
					_RoadEdge1 = value;
				}
			}

			public Entity RoadEdge2
			{
				get
				{
					return _RoadEdge2;
				}
				set
				{
					_RoadEdge2 = value;
				}
			}

			public Entity Daylight1
			{
				get
				{
					return _Daylight1;
				}
				set
				{
					_Daylight1 = value;
				}
			}

			public Entity Daylight2
			{
				get
				{
					return _Daylight2;
				}
				set
				{
					_Daylight2 = value;
				}
			}

			public List<Entity> DummyLines
			{
				get
				{
					return _DummyLines;
				}
				set
				{
					_DummyLines = value;
				}
			}

			public Point3dCollection CulvertExtent
			{
				get
				{
					return _CulvertExtent;
				}
				set
				{
					_CulvertExtent = value;
				}
			}

			public List<Entity> MovedRotatedEntities
			{
				get
				{
					return _MovedRotatedEntities;
				}
				set
				{
					_MovedRotatedEntities = value;
				}
			}

			public Entity SettingOut
			{
				get
				{
					return _SettingOut;
				}
				set
				{
					_SettingOut = value;
				}
			}

			public Vector3d CulvertVector
			{
				get
				{
					return _CulvertVector;
				}
				set
				{
					_CulvertVector = value;
				}
			}

			public Vector3d NormalVector
			{
				get
				{
					return _NormalVector;
				}
				set
				{
					_NormalVector = value;
				}
			}

			public Vector3d DummyVector
			{
				get
				{
					return _DummyVector;
				}
				set
				{
					_DummyVector = value;
				}
			}
		}

		public enum CulvertType
		{
			Box,
			Pipe
		}

		public class GeometryData
		{
			private double _Sk;

			private double _Sko;

			private double _Wc = 3.0;

			private double _Hc = 1.0;

			private double _Dc = 1.0;

			private int _NoC = 1;

			private double _USLc = 20.0;

			private double _DSLc = 20.0;

			private double _Lc = 40.0;

			private double _Twc = 4.0;

			private double _S = 0.1;

			public double Width
			{
				get
				{
					return _Wc;
				}
				set
				{
					_Wc = value;
				}
			}

			public double Rise
			{
				get
				{
					return _Hc;
				}
				set
				{
					_Hc = value;
				}
			}

			/// <summary>
			/// Used for both the inner bore and the height calculations of a Pipe culvert; Width
			/// and Rise apply only to Box culverts.
			/// </summary>
			public double Diameter
			{
				get
				{
					return _Dc;
				}
				set
				{
					_Dc = value;
				}
			}

			/// <summary>
			/// Number of cells or pipes placed side by side. A Pipe culvert with 0 cells leaves the
			/// template solid null.
			/// </summary>
			public int Cells
			{
				get
				{
					return _NoC;
				}
				set
				{
					_NoC = value;
				}
			}

			/// <summary>
			/// Skew in degrees, applied through sin and cos in every local-coordinate step. Because
			/// several offsets divide by cos, automatic preparation rejects exactly 90.
			/// </summary>
			public double Skew
			{
				get
				{
					return _Sk;
				}
				set
				{
					_Sk = value;
				}
			}

			/// <summary>
			/// In automatic mode this is the first value from GetSkewness. In manual mode it is the
			/// skew actually used, which is also passed as the extra angle to
			/// RotateManualEntitiesToMatchVector.
			/// </summary>
			public double SkewOut
			{
				get
				{
					return _Sko;
				}
				set
				{
					_Sko = value;
				}
			}

			/// <summary>
			/// Plan distance from the center to the upstream head plane. In automatic mode it is
			/// the distance to the higher daylight hit minus the run the embankment needs to cover
			/// the barrel; in manual mode it is half TotalLength.
			/// </summary>
			public double US_Length
			{
				get
				{
					return _USLc;
				}
				set
				{
					_USLc = value;
				}
			}

			public double DS_Length
			{
				get
				{
					return _DSLc;
				}
				set
				{
					_DSLc = value;
				}
			}

			/// <summary>
			/// Head-to-head plan length. In automatic mode it is US_Length + DS_Length, and
			/// CreateCulvertBody divides by it to get the slope.
			/// </summary>
			public double TotalLength
			{
				get
				{
					return _Lc;
				}
				set
				{
					_Lc = value;
				}
			}

			/// <summary>
			/// Outer width across all cells. For a box it is Cells×Width + 2×Tw_ext +
			/// (Cells−1)×Tw_int; for a pipe it is Cells×(Diameter + 2×Ts_pipe) + (Cells−1)×Gap_int.
			/// Example: two box cells of 3 with Tw_ext 0.3 and Tw_int 0.2 give 6 + 0.6 + 0.2 = 6.8.
			/// </summary>
			public double TotalWidth
			{
				get
				{
					return _Twc;
				}
				set
				{
					_Twc = value;
				}
			}

			/// <summary>
			/// Overwritten with (USIL − DSIL)/TotalLength during preparation and body creation.
			/// CreateCulvertBody builds the solids with its own local copy of that ratio, not with
			/// this property.
			/// </summary>
			public double Slope
			{
				get
				{
					return _S;
				}
				set
				{
					_S = value;
				}
			}
		}

		public class ThicknessData
		{
			private double _Tw_O = 0.3;

			private double _Tw_I = 0.2;

			private double _Ts_T = 0.3;

			private double _Ts_B = 0.3;

			private double _Ts_P = 0.3;

			private double _Ts_F = 0.3;

			private double _Ts_H = 0.3;

			private double _Key = 0.5;

			private double _Hh = 0.5;

			private double _Tw_C = 0.2;

			private double _Ts_I = 0.3;

			private double _Ts_O = 0.3;

			/// <summary>
			/// Outer side-wall thickness of a box; the first cell void starts this far in from the
			/// +X outer face.
			/// </summary>
			public double Tw_ext
			{
				get
				{
					return _Tw_O;
				}
				set
				{
					_Tw_O = value;
				}
			}

			/// <summary>
			/// Thickness between adjacent box cells, added to the pitch Width + Tw_int.
			/// </summary>
			public double Tw_int
			{
				get
				{
					return _Tw_I;
				}
				set
				{
					_Tw_I = value;
				}
			}

			public double Ts_top
			{
				get
				{
					return _Ts_T;
				}
				set
				{
					_Ts_T = value;
				}
			}

			public double Ts_bottom
			{
				get
				{
					return _Ts_B;
				}
				set
				{
					_Ts_B = value;
				}
			}

			public double Ts_pipe
			{
				get
				{
					return _Ts_P;
				}
				set
				{
					_Ts_P = value;
				}
			}

			public double Ts_floor
			{
				get
				{
					return _Ts_F;
				}
				set
				{
					_Ts_F = value;
				}
			}

			public double Ts_head
			{
				get
				{
					return _Ts_H;
				}
				set
				{
					_Ts_H = value;
				}
			}

			/// <summary>
			/// Extra depth by which the head regions reach below the bottom slab (box) or pipe wall
			/// (pipe).
			/// </summary>
			public double KeyDepth
			{
				get
				{
					return _Key;
				}
				set
				{
					_Key = value;
				}
			}

			/// <summary>
			/// Height by which the head regions and full-height wing walls reach above the top of
			/// the barrel.
			/// </summary>
			public double H_head
			{
				get
				{
					return _Hh;
				}
				set
				{
					_Hh = value;
				}
			}

			/// <summary>
			/// Wing-wall thickness. Each wall's cross-section is offset this far perpendicular to
			/// the wall direction.
			/// </summary>
			public double Tw_wall
			{
				get
				{
					return _Tw_C;
				}
				set
				{
					_Tw_C = value;
				}
			}

			/// <summary>
			/// Clear spacing between adjacent pipes, used in the pipe pitch and in TotalWidth.
			/// </summary>
			public double Gap_int
			{
				get
				{
					return _Ts_I;
				}
				set
				{
					_Ts_I = value;
				}
			}

			/// <summary>
			/// Added to half of TotalWidth on each side when the head regions and corner points are
			/// placed, so headwalls and wing walls stand clear of the barrel sides.
			/// </summary>
			public double Gap_ext
			{
				get
				{
					return _Ts_O;
				}
				set
				{
					_Ts_O = value;
				}
			}
		}

		public class WallData
		{
			private double _DSRWL = 5.0;

			private double _DSLWL = 5.0;

			private double _USRWL = 5.0;

			private double _USLWL = 5.0;

			private double _DSRWEE = 5.0;

			private double _DSLWEE = 5.0;

			private double _USRWEE = 5.0;

			private double _USLWEE = 5.0;

			private double _RDSRWA = 30.0;

			private double _RDSLWA = 30.0;

			private double _RUSRWA = 30.0;

			private double _RUSLWA = 30.0;

			private double _SDSRWA = 30.0;

			private double _SDSLWA = 30.0;

			private double _SUSRWA = 30.0;

			private double _SUSLWA = 30.0;

			/// <summary>
			/// Plan length of each wing wall. The default of 5 applies in manual mode; automatic
			/// mode replaces it with the distance from the corner to where the wall line meets the
			/// daylight line.
			/// </summary>
			public double DSRightWallLength
			{
				get
				{
					return _DSRWL;
				}
				set
				{
					_DSRWL = value;
				}
			}

			public double DSLeftWallLength
			{
				get
				{
					return _DSLWL;
				}
				set
				{
					_DSLWL = value;
				}
			}

			public double USRightWallLength
			{
				get
				{
					return _USRWL;
				}
				set
				{
					_USRWL = value;
				}
			}

			public double USLeftWallLength
			{
				get
				{
					return _USLWL;
				}
				set
				{
					_USLWL = value;
				}
			}

			/// <summary>
			/// Z of the daylight intersection where the wall line ends. Only automatic preparation
			/// sets it.
			/// </summary>
			public double DSRightWallEndElev
			{
				get
				{
					return _DSRWEE;
				}
				set
				{
					_DSRWEE = value;
				}
			}

			public double DSLeftWallEndElev
			{
				get
				{
					return _DSLWEE;
				}
				set
				{
					_DSLWEE = value;
				}
			}

			public double USRightWallEndElev
			{
				get
				{
					return _USRWEE;
				}
				set
				{
					_USRWEE = value;
				}
			}

			public double USLeftWallEndElev
			{
				get
				{
					return _USLWEE;
				}
				set
				{
					_USLWEE = value;
				}
			}

			/// <summary>
			/// Entered flare angle in degrees. It is combined with the skew into the matching
			/// Skewed angle; the walls are built only from the Skewed values.
			/// </summary>
			public double DSRightWallAngle
			{
				get
				{
					return _RDSRWA;
				}
				set
				{
					_RDSRWA = value;
				}
			}

			public double DSLeftWallAngle
			{
				get
				{
					return _RDSLWA;
				}
				set
				{
					_RDSLWA = value;
				}
			}

			public double USRightWallAngle
			{
				get
				{
					return _RUSRWA;
				}
				set
				{
					_RUSRWA = value;
				}
			}

			public double USLeftWallAngle
			{
				get
				{
					return _RUSLWA;
				}
				set
				{
					_RUSLWA = value;
				}
			}

			/// <summary>
			/// Plan direction of the wing wall in degrees from local +X, derived from the entered
			/// angle and the skew and passed through ClampSkewAngle. Example at skew 0 with 30
			/// entered: downstream right 60, downstream left 120, upstream left −120, upstream
			/// right −60, which makes every wall flare away from the barrel.
			/// </summary>
			public double SkewedDSRightWallAngle
			{
				get
				{
					return _SDSRWA;
				}
				set
				{
					_SDSRWA = value;
				}
			}

			public double SkewedDSLeftWallAngle
			{
				get
				{
					return _SDSLWA;
				}
				set
				{
					_SDSLWA = value;
				}
			}

			public double SkewedUSRightWallAngle
			{
				get
				{
					return _SUSRWA;
				}
				set
				{
					_SUSRWA = value;
				}
			}

			public double SkewedUSLeftWallAngle
			{
				get
				{
					return _SUSLWA;
				}
				set
				{
					_SUSLWA = value;
				}
			}
		}

		/// <summary>
		/// Set by PrepareGeometry and by the two CreateFinalized methods; stored in the metadata.
		/// </summary>
		private PreparationMode _PrepMethod;
		public PreparationMode PrepMode
		{
			get
			{
				return _PrepMethod;
			}
			set
			{
				_PrepMethod = value;
			}
		}

		/// <summary>
		/// Use to save the name of the culvert.
		/// </summary>
		private string _Name = "Culvert_01";

		/// <summary>
		/// Use to save the comment given to the culvert.
		/// </summary>
		private string _Comment = string.Empty;

		/// <summary>
		/// Use to save the station of the culvert.
		/// </summary>
		private string _Station = "0+000.000";

		private CulvertComponents _Components = new CulvertComponents();

		private GeometryData _Geometry = new GeometryData();

		private ElevationData _Elevation = new ElevationData();

		private WallData _Wall = new WallData();

		private ThicknessData _Thickness = new ThicknessData();

		private EntitiesData _Entities = new EntitiesData();

		private CulvertType _CulvertType;

		/// <summary>
		/// When true, the entrance and exit bodies are united into the barrel, giving one solid;
		/// when false they stay as three separate solids.
		/// </summary>
		private bool _IsContinous = true;

		/// <summary>
		/// When true the upstream wing walls keep full headwall height at their far end; when false
		/// their far end drops to 0.1 above the invert, so the wall tops slope down.
		/// </summary>
		private bool _US_CC;

		/// <summary>
		/// Same choice for the downstream wing walls.
		/// </summary>
		private bool _DS_CC;

		/// <summary>
		/// When true, each cell void of a box gets corner chamfers of min(0.1×Width, 0.1×Rise,
		/// 0.15).
		/// </summary>
		private bool _Chamfers = true;

		public string Name
		{
			get
			{
				return _Name;
			}
			set
			{
				_Name = value;
			}
		}

		public string Comment
		{
			get
			{
				return _Comment;
			}
			set
			{
				_Comment = value;
			}
		}

		public string Station
		{
			get
			{
				return _Station;
			}
			set
			{
				_Station = value;
			}
		}

		public CulvertType Type
		{
			get
			{
				return _CulvertType;
			}
			set
			{
				_CulvertType = value;
			}
		}

		public bool Continous
		{
			get
			{
				return _IsContinous;
			}
			set
			{
				_IsContinous = value;
			}
		}

		public bool US_Connection
		{
			get
			{
				return _US_CC;
			}
			set
			{
				_US_CC = value;
			}
		}

		public bool DS_Connection
		{
			get
			{
				return _DS_CC;
			}
			set
			{
				_DS_CC = value;
			}
		}

		public bool Chamfers
		{
			get
			{
				return _Chamfers;
			}
			set
			{
				_Chamfers = value;
			}
		}

		public GeometryData Geometry
		{
			get
			{
				return _Geometry;
			}
			set
			{
				_Geometry = value;
			}
		}

		public ElevationData Elevation
		{
			get
			{
				return _Elevation;
			}
			set
			{
				_Elevation = value;
			}
		}

		public WallData Wall
		{
			get
			{
				return _Wall;
			}
			set
			{
				_Wall = value;
			}
		}

		public ThicknessData Thickness
		{
			get
			{
				return _Thickness;
			}
			set
			{
				_Thickness = value;
			}
		}

		public EntitiesData Entities
		{
			get
			{
				return _Entities;
			}
			set
			{
				_Entities = value;
			}
		}

		public CulvertComponents Components
		{
			get
			{
				return _Components;
			}
			set
			{
				_Components = value;
			}
		}

#region Save Data to Database

/// <summary>
/// Flattens the culvert into one inner dictionary of strings under a key made from the name.
/// Numbers use the invariant culture, so the decimal separator is always a dot. Booleans are
/// written as "True" or "False". Linked entities are written as database handles, with "null" when
/// the entity is missing.
/// </summary>
public static Dictionary<string, Dictionary<string, string>>
BuildCulvertMetadata(Culvert culvert)
{
    // The keys are fixed text. A duplicate key in this initializer would throw, so any new entry
    // needs a unique key.
    var culvertData = new Dictionary<string, string>
    {
        { "Culvert Name", culvert.Name },
        { "Comment",    culvert.Comment ?? string.Empty },
        { "Station",    culvert.Station.ToString(CultureInfo.InvariantCulture) },
        { "Type",       culvert.Type.ToString() },
        { "PrepMode",   culvert.PrepMode.ToString() },

        { "Width",      culvert.Geometry.Width.ToString(CultureInfo.InvariantCulture) },
        { "Rise",       culvert.Geometry.Rise.ToString(CultureInfo.InvariantCulture) },
        { "Diameter",   culvert.Geometry.Diameter.ToString(CultureInfo.InvariantCulture) },
        { "Cells",      culvert.Geometry.Cells.ToString(CultureInfo.InvariantCulture) },

        { "USIL",       culvert.Elevation.USIL.ToString(CultureInfo.InvariantCulture) },
        { "DSIL",       culvert.Elevation.DSIL.ToString(CultureInfo.InvariantCulture) },
        { "Cover_US",   culvert.Elevation.Cover_US.ToString(CultureInfo.InvariantCulture) },
        { "Cover_DS",   culvert.Elevation.Cover_DS.ToString(CultureInfo.InvariantCulture) },
        { "Cover_Av",   culvert.Elevation.Cover_Av.ToString(CultureInfo.InvariantCulture) },

        { "TotalLength",culvert.Geometry.TotalLength.ToString(CultureInfo.InvariantCulture) },
        { "TotalWidth", culvert.Geometry.TotalWidth.ToString(CultureInfo.InvariantCulture) },
        { "Skew",       culvert.Geometry.Skew.ToString(CultureInfo.InvariantCulture) },
        { "SkewOut",    culvert.Geometry.SkewOut.ToString(CultureInfo.InvariantCulture) },
        { "Slope",      culvert.Geometry.Slope.ToString(CultureInfo.InvariantCulture) },

        { "Continous",  culvert.Continous.ToString() },
        { "US Connection", culvert.US_Connection.ToString() },
        { "DS Connection", culvert.DS_Connection.ToString() },
        { "Chamfers",  culvert.Chamfers.ToString() },
        { "Right_DS_WA",culvert.Wall.DSRightWallAngle.ToString(CultureInfo.InvariantCulture) },
        { "Left_DS_WA", culvert.Wall.DSLeftWallAngle.ToString(CultureInfo.InvariantCulture) },
        { "Right_US_WA",culvert.Wall.USRightWallAngle.ToString(CultureInfo.InvariantCulture) },
        { "Left_US_WA", culvert.Wall.USLeftWallAngle.ToString(CultureInfo.InvariantCulture) },
        { "Right_DS_WL",culvert.Wall.DSRightWallLength.ToString(CultureInfo.InvariantCulture) },
        { "Left_DS_WL", culvert.Wall.DSLeftWallLength.ToString(CultureInfo.InvariantCulture) },
        { "Right_US_WL",culvert.Wall.USRightWallLength.ToString(CultureInfo.InvariantCulture) },
        { "Left_US_WL", culvert.Wall.USLeftWallLength.ToString(CultureInfo.InvariantCulture) },

        { "Tw_ext",     culvert.Thickness.Tw_ext.ToString(CultureInfo.InvariantCulture) },
        { "Tw_int",     culvert.Thickness.Tw_int.ToString(CultureInfo.InvariantCulture) },
        { "Ts_top",     culvert.Thickness.Ts_top.ToString(CultureInfo.InvariantCulture) },
        { "Ts_bottom",  culvert.Thickness.Ts_bottom.ToString(CultureInfo.InvariantCulture) },
        { "Ts_head",    culvert.Thickness.Ts_head.ToString(CultureInfo.InvariantCulture) },
        { "H_head",     culvert.Thickness.H_head.ToString(CultureInfo.InvariantCulture) },
        { "KeyDepth",   culvert.Thickness.KeyDepth.ToString(CultureInfo.InvariantCulture) },
        { "Ts_floor",   culvert.Thickness.Ts_floor.ToString(CultureInfo.InvariantCulture) },
        { "Tw_wall",    culvert.Thickness.Tw_wall.ToString(CultureInfo.InvariantCulture) },
        { "Ts_pipe",    culvert.Thickness.Ts_pipe.ToString(CultureInfo.InvariantCulture) },
        { "Gap_ext",    culvert.Thickness.Gap_ext.ToString(CultureInfo.InvariantCulture) },
        { "Gap_int",    culvert.Thickness.Gap_int.ToString(CultureInfo.InvariantCulture) },

        { "CulvCX",   culvert.Entities.CulvertCenterPoint.X.ToString(CultureInfo.InvariantCulture) },
        { "CulvCY",   culvert.Entities.CulvertCenterPoint.Y.ToString(CultureInfo.InvariantCulture) },
        { "CulvCZ",   culvert.Entities.CulvertCenterPoint.Z.ToString(CultureInfo.InvariantCulture) },

        { "Alignment",         culvert.Entities.Alignment?.ObjectId.Handle.ToString()        ?? "null" },
        { "CenterLine",        culvert.Entities.CulvertCenterLine?.ObjectId.Handle.ToString() ?? "null" },
        { "FinalCulvert",      String.Join(";", culvert.Components.FinalCulvert.Where(e => e != null && !e.IsErased).Select(e => e.ObjectId.Handle.ToString())) },
        { "SettingOutLine",    culvert.Components.SettingOutId.IsValid ? culvert.Components.SettingOutId.Handle.ToString() : "null" },
        { "EdgeLine_Right",    culvert.Entities.RoadEdge1?.ObjectId.Handle.ToString()         ?? "null" },
        { "EdgeLine_Left",     culvert.Entities.RoadEdge2?.ObjectId.Handle.ToString()         ?? "null" },
        { "Daylight_Right",    culvert.Entities.Daylight1?.ObjectId.Handle.ToString()         ?? "null" },
        { "Daylight_Left",     culvert.Entities.Daylight2?.ObjectId.Handle.ToString()         ?? "null" },
    };

    // Two culverts with the same Name produce the same outer key.
    string identifier = culvert.Name + "_Metadata";
    var charData = new Dictionary<string, Dictionary<string, string>>
    {
        { identifier, culvertData }
    };

    return charData;
}

#endregion

#region Developer Creating the body solid
/// <summary>
/// Builds the barrel in local coordinates, where the origin is the center, +Y is the downstream
/// side and skew tilts the axis by Skew degrees. For a box, an outer loft has its cell voids lofted
/// and subtracted; for a pipe, one pipe per cell is created and united. The result is trimmed
/// between two head planes, and the head regions and the untrimmed DummyBody are kept for the faces
/// step. Any error is printed to the editor and rethrown.
/// </summary>
public static void CreateCulvertBody(Culvert culvert)
{
    try
    {
        // Both ends are lengthened by 1000 units past the head planes so the later slices always
        // cut through solid. The inverts are shifted by slope×1000 so the extension stays on
        // grade.
        double L1    = 1000;

        double h      = 0;
        double A_x    = 0;
        double B_x    = 0;
        double v_x    = 0;
        double num_x  = 0;

        // Store original slope
        double originalSlope = (culvert.Elevation.USIL - culvert.Elevation.DSIL) / culvert.Geometry.TotalLength;
        culvert.Geometry.Slope = originalSlope;
        // A TotalLength of 0 gives an infinite or NaN slope; manual preparation rejects it before
        // this method runs.
        double skewRad = culvert.Geometry.Skew * Math.PI / 180.0;

        if (culvert.Type == CulvertType.Box)
        {
            // Calculate inlet start/end points
            A_x = h + (culvert.Geometry.DS_Length + L1) * Math.Sin(skewRad)
                    + (culvert.Geometry.TotalWidth / 2.0) / Math.Cos(skewRad);

            // A_x is the +X outer edge of the extended downstream section. It is widened by
            // 1/cos(skew) because the section lies along X while the width is measured across the
            // skewed axis. B_x is its Y position. Example at skew 0, DS_Length 20, TotalWidth 4:
            // A_x = 2, B_x = 1020.
            B_x = h + (culvert.Geometry.DS_Length + L1) * Math.Cos(skewRad);

            // Same values for the extended upstream section, on the −Y side.
            v_x  = h - (culvert.Geometry.US_Length + L1) * Math.Sin(skewRad)
                    + (culvert.Geometry.TotalWidth / 2.0) / Math.Cos(skewRad);

            num_x = h - (culvert.Geometry.US_Length + L1) * Math.Cos(skewRad);

            // Create solid
            Point3dCollection m_pts = new Point3dCollection
            {
                new Point3d(A_x, B_x, culvert.Elevation.DSIL - culvert.Thickness.Ts_bottom - originalSlope * L1),
                new Point3d(A_x - culvert.Geometry.TotalWidth / Math.Cos(skewRad), B_x, culvert.Elevation.DSIL - culvert.Thickness.Ts_bottom - originalSlope * L1),
                new Point3d(A_x - culvert.Geometry.TotalWidth / Math.Cos(skewRad), B_x, culvert.Elevation.DSIL + culvert.Thickness.Ts_top + culvert.Geometry.Rise - originalSlope * L1),
                new Point3d(A_x, B_x, culvert.Elevation.DSIL + culvert.Thickness.Ts_top + culvert.Geometry.Rise - originalSlope * L1)
            };
            // Outer downstream rectangle, spanning from the bottom slab underside to the top slab
            // surface. Example: USIL 100, DSIL 99, length 40 give slope 0.025, so this section's
            // invert sits at 99 − 25 = 74.
            Polyline3d pl10 = new Polyline3d(Poly3dType.SimplePoly, m_pts, true);

            Point3dCollection m_pts2 = new Point3dCollection
            {
                new Point3d(v_x, num_x, culvert.Elevation.USIL - culvert.Thickness.Ts_bottom + originalSlope * L1),
                new Point3d(v_x - culvert.Geometry.TotalWidth / Math.Cos(skewRad), num_x, culvert.Elevation.USIL - culvert.Thickness.Ts_bottom + originalSlope * L1),
                new Point3d(v_x - culvert.Geometry.TotalWidth / Math.Cos(skewRad), num_x, culvert.Elevation.USIL + culvert.Thickness.Ts_top + culvert.Geometry.Rise + originalSlope * L1),
                new Point3d(v_x, num_x, culvert.Elevation.USIL + culvert.Thickness.Ts_top + culvert.Geometry.Rise + originalSlope * L1)
            };
            Polyline3d pl2 = new Polyline3d(Poly3dType.SimplePoly, m_pts2, true);

            // Lofting the two rectangles gives the solid outer box that the cells are cut from.
            Entity[] cross_sections = [pl10, pl2];
            LoftOptions loftOptions = new LoftOptions();

            Solid3d boxSolid = new Solid3d();
            boxSolid.CreateLoftedSolid(cross_sections, [], null, loftOptions);
            Solid3d row = boxSolid;

            // Example: Width 3 and Rise 1 give min(0.3, 0.1, 0.15) = 0.1. When Chamfers is off,
            // the octagon below collapses to a rectangle.
            double chLen = culvert.Chamfers
                        ? Math.Min(Math.Min(culvert.Geometry.Width * 0.1, culvert.Geometry.Rise * 0.1), 0.15)
                        : 0.0;
            // The chamfer run along X is also widened by 1/cos(skew) to match the skewed section.
            double dx = chLen > 0.0 ? chLen / Math.Cos(skewRad) : 0.0;

            for (int g = 0; g < culvert.Geometry.Cells; g++)
            {
                // X1 and X2 are the cell's inner faces measured from the +X outer face. Example at
                // skew 0 with Tw_ext 0.3, Width 3, Tw_int 0.2 and cell g = 1: X1 = 0.3 + 3.2 = 3.5
                // and X2 = 6.5.
                double X1 = (culvert.Thickness.Tw_ext + g * (culvert.Geometry.Width + culvert.Thickness.Tw_int)) / Math.Cos(skewRad);
                double X2 = (culvert.Thickness.Tw_ext + g * (culvert.Geometry.Width + culvert.Thickness.Tw_int) + culvert.Geometry.Width) / Math.Cos(skewRad);
                double Z1 = culvert.Elevation.DSIL - originalSlope * L1;
                double Z2 = culvert.Elevation.DSIL + culvert.Geometry.Rise - originalSlope * L1;

                // An eight-point outline with the four corners cut by chLen vertically and dx
                // horizontally, running from invert to invert + Rise.
                var sectionA = new Point3dCollection
                {
                    new Point3d(A_x - X1, B_x, Z1 + chLen),
                    new Point3d(A_x - X1 - dx, B_x, Z1),
                    new Point3d(A_x - X2 + dx, B_x, Z1),
                    new Point3d(A_x - X2, B_x, Z1 + chLen),
                    new Point3d(A_x - X2, B_x, Z2 - chLen),
                    new Point3d(A_x - X2 + dx, B_x, Z2),
                    new Point3d(A_x - X1 - dx, B_x, Z2),
                    new Point3d(A_x - X1, B_x, Z2 - chLen)
                };
                Polyline3d polyOne = new Polyline3d(Poly3dType.SimplePoly, sectionA, true);

                double Zo1 = culvert.Elevation.USIL + originalSlope * L1;
                double Zo2 = culvert.Elevation.USIL + culvert.Geometry.Rise + originalSlope * L1;

                var sectionB = new Point3dCollection
                {
                    new Point3d(v_x - X1, num_x, Zo1 + chLen),
                    new Point3d(v_x - X1 - dx, num_x, Zo1),
                    new Point3d(v_x - X2 + dx, num_x, Zo1),
                    new Point3d(v_x - X2, num_x, Zo1 + chLen),
                    new Point3d(v_x - X2, num_x, Zo2 - chLen),
                    new Point3d(v_x - X2 + dx, num_x, Zo2),
                    new Point3d(v_x - X1 - dx, num_x, Zo2),
                    new Point3d(v_x - X1, num_x, Zo2 - chLen)
                };
                Polyline3d polyTwo = new Polyline3d(Poly3dType.SimplePoly, sectionB, true);

                Solid3d solidA = new Solid3d();
                solidA.CreateLoftedSolid([polyOne, polyTwo], [], null, loftOptions);
                // Each cell void is lofted end to end and subtracted, leaving the walls and slabs.
                row.BooleanOperation(BooleanOperationType.BoolSubtract, solidA);
            }

            // A_x and B_x now mark the downstream head plane at DS_Length. It is wider than the
            // barrel by Gap_ext on each side. Example at skew 0, DS_Length 20, TotalWidth 4,
            // Gap_ext 0.3: A_x = 2.3, B_x = 20.
            A_x = h + culvert.Geometry.DS_Length * Math.Sin(skewRad)
                    + ((culvert.Geometry.TotalWidth * 0.5) + culvert.Thickness.Gap_ext) / Math.Cos(skewRad);

            B_x = h + culvert.Geometry.DS_Length * Math.Cos(skewRad);

            // The head rectangle reaches from Ts_bottom + KeyDepth below the invert to H_head
            // above the top slab.
            var dsEdge1 = new Point3d(A_x, B_x, culvert.Elevation.DSIL - culvert.Thickness.Ts_bottom - culvert.Thickness.KeyDepth);
            var dsEdge2 = new Point3d(A_x, B_x, culvert.Elevation.DSIL + culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head);

            // Upstream +X corner of the head plane, reached by stepping TotalLength back along the
            // skewed axis.
            double us_x = A_x - culvert.Geometry.TotalLength * Math.Sin(skewRad);
            double us_y = B_x - culvert.Geometry.TotalLength * Math.Cos(skewRad);

            var usEdge1 = new Point3d(us_x, us_y, culvert.Elevation.USIL - culvert.Thickness.Ts_bottom - culvert.Thickness.KeyDepth);
            var usEdge2 = new Point3d(us_x, us_y, culvert.Elevation.USIL + culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head);
            // Upstream −X corner. It is built from US_Length, so it matches us_y only when
            // TotalLength equals US_Length + DS_Length.
            double Dm_x = h - culvert.Geometry.US_Length * Math.Sin(skewRad)
                            - ((culvert.Geometry.TotalWidth * 0.5) + culvert.Thickness.Gap_ext) / Math.Cos(skewRad);

            double Dm_y = us_y;

            var m14 = new Point3d(Dm_x, Dm_y, culvert.Elevation.USIL - culvert.Thickness.Ts_bottom - culvert.Thickness.KeyDepth);
            var m16 = new Point3d(Dm_x, Dm_y, culvert.Elevation.USIL + culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head);

            // Downstream −X corner. Its Y is forced to B_x, so both downstream points lie on the
            // plane Y = B_x.
            double lm_x = Dm_x + culvert.Geometry.TotalLength * Math.Sin(skewRad);
            double lm_y = B_x;

            var m15 = new Point3d(lm_x, lm_y, culvert.Elevation.DSIL - culvert.Thickness.Ts_bottom - culvert.Thickness.KeyDepth);
            var m17 = new Point3d(lm_x, lm_y, culvert.Elevation.DSIL + culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head);

            var bigSection = new Point3dCollection { dsEdge1, dsEdge2, m17, m15 };
            var smallSection = new Point3dCollection { usEdge1, usEdge2, m16, m14 };

            Polyline3d entranceStructureOne = new Polyline3d(Poly3dType.SimplePoly, bigSection, true);
            Polyline3d entranceStructureTwo = new Polyline3d(Poly3dType.SimplePoly, smallSection, true);

            // The rectangles are exploded into curves and turned into regions. Only the first
            // region is kept, and the region's plane gives the slicing plane.
            var styles = new DBObjectCollection();
            entranceStructureOne.Explode(styles);
            culvert.Components.DsRegion = Region.CreateFromCurves(styles)[0] as Region;

            var reg = new DBObjectCollection();
            entranceStructureTwo.Explode(reg);
            culvert.Components.UsRegion = Region.CreateFromCurves(reg)[0] as Region;

            // The upstream normal is negated so that, on the first try, each slice keeps the side
            // facing the other head plane.
            var planeUs = new Plane(culvert.Components.UsRegion.GetPlane().PointOnPlane, -culvert.Components.UsRegion.GetPlane().Normal);
            var planeDs = new Plane(culvert.Components.DsRegion.GetPlane().PointOnPlane, culvert.Components.DsRegion.GetPlane().Normal);

            // Slice keeps one side of its plane, so two clones are cut separately and then
            // intersected to keep only the part between the planes.
            var BoxOne = row.Clone() as Solid3d;
            var BoxTwo = row.Clone() as Solid3d;

            BoxOne.Slice(planeUs, false);
            BoxTwo.Slice(planeDs, false);

            BoxOne.BooleanOperation(BooleanOperationType.BoolIntersect, BoxTwo);

            var massProps = BoxOne.MassProperties;
            // If the intersection is nearly empty (volume under 0.1), the kept sides were wrong.
            // The retry uses both normals unchanged and subtracts one half from the other to
            // isolate the same middle part.
            if (massProps.Volume < 0.1)
            {
                BoxOne = row.Clone() as Solid3d;
                BoxTwo = row.Clone() as Solid3d;

                planeUs = new Plane(culvert.Components.UsRegion.GetPlane().PointOnPlane, culvert.Components.UsRegion.GetPlane().Normal);
                planeDs = new Plane(culvert.Components.DsRegion.GetPlane().PointOnPlane, culvert.Components.DsRegion.GetPlane().Normal);

                BoxOne.Slice(planeUs, false);
                BoxTwo.Slice(planeDs, false);

                BoxOne.BooleanOperation(BooleanOperationType.BoolSubtract, BoxTwo);
            }

            // CulvertBody is the trimmed barrel. DummyBody keeps the long untrimmed shell for
            // cutting openings into the headwalls.
            culvert.Components.CulvertBody = BoxOne;
            culvert.Components.DummyBody = row;
        }
        else if (culvert.Type == CulvertType.Pipe)
        {
            // Stays null until the first pipe is made; each later pipe is united into it.
            Solid3d tmpl = null;

            double dn = culvert.Geometry.Diameter;
            // Zc is the first pipe's center offset from the axis, and cw steps by the pitch.
            // Example: Diameter 1, Ts_pipe 0.3, Gap_int 0.3, two cells: TotalWidth 3.5, Zc =
            // −0.95, the second center is −0.95 + 1.9 = 0.95.
            double Zc = -(culvert.Geometry.TotalWidth / 2.0) + culvert.Thickness.Ts_pipe + (dn / 2.0);

            for (int k = 1; k <= culvert.Geometry.Cells; k++)
            {
                double cw = (dn + 2 * culvert.Thickness.Ts_pipe + culvert.Thickness.Gap_int) * (k - 1);

                A_x = h + (culvert.Geometry.DS_Length + L1) * Math.Sin(skewRad) + (Zc + cw) / Math.Cos(skewRad);
                B_x = h + (culvert.Geometry.DS_Length + L1) * Math.Cos(skewRad);

                v_x  = h - (culvert.Geometry.US_Length + L1) * Math.Sin(skewRad) + (Zc + cw) / Math.Cos(skewRad);
                num_x = h - (culvert.Geometry.US_Length + L1) * Math.Cos(skewRad);

                // The pipe axis runs at invert + Diameter/2 at both extended ends, with the same
                // slope×1000 shift as the box.
                var _P1 = new Point3d(A_x, B_x, culvert.Elevation.DSIL + (dn * 0.5) - originalSlope * L1);
                var _P2 = new Point3d(v_x, num_x, culvert.Elevation.USIL + (dn * 0.5) + originalSlope * L1);

                Solid3d pipe = CulvertHelpers.CreatePipe(_P1, _P2, dn, culvert.Thickness.Ts_pipe);

                if (tmpl == null)
                    tmpl = pipe.Clone() as Solid3d;
                else
                    tmpl.BooleanOperation(BooleanOperationType.BoolUnite, pipe);
            }

            A_x = h + culvert.Geometry.DS_Length * Math.Sin(skewRad) + ((culvert.Geometry.TotalWidth / 2.0) + culvert.Thickness.Gap_ext) / Math.Cos(skewRad);
            B_x = h + culvert.Geometry.DS_Length * Math.Cos(skewRad);

            double us_x = A_x - culvert.Geometry.TotalLength * Math.Sin(skewRad);
            double us_y = B_x - culvert.Geometry.TotalLength * Math.Cos(skewRad);

            double Dm_x = h - culvert.Geometry.US_Length * Math.Sin(skewRad) - ((culvert.Geometry.TotalWidth / 2.0) + culvert.Thickness.Gap_ext) / Math.Cos(skewRad);
            double Dm_y = us_y;

            double lm_x = Dm_x + culvert.Geometry.TotalLength * Math.Sin(skewRad);
            double lm_y = B_x;

            // The pipe head rectangle reaches from Ts_pipe + KeyDepth below the invert to H_head
            // above the pipe top.
            var m13  = new Point3d(A_x, B_x, culvert.Elevation.DSIL - culvert.Thickness.Ts_pipe - culvert.Thickness.KeyDepth);
            var m15  = new Point3d(A_x, B_x, culvert.Elevation.DSIL + dn + culvert.Thickness.Ts_pipe + culvert.Thickness.H_head);
            var m29  = new Point3d(us_x, us_y, culvert.Elevation.USIL - culvert.Thickness.Ts_pipe - culvert.Thickness.KeyDepth);
            var m31  = new Point3d(us_x, us_y, culvert.Elevation.USIL + dn + culvert.Thickness.Ts_pipe + culvert.Thickness.H_head);
            var m129 = new Point3d(Dm_x, Dm_y, culvert.Elevation.USIL - culvert.Thickness.Ts_pipe - culvert.Thickness.KeyDepth);
            var m131 = new Point3d(Dm_x, Dm_y, culvert.Elevation.USIL + dn + culvert.Thickness.Ts_pipe + culvert.Thickness.H_head);
            var m130 = new Point3d(lm_x, lm_y, culvert.Elevation.DSIL - culvert.Thickness.Ts_pipe - culvert.Thickness.KeyDepth);
            var m132 = new Point3d(lm_x, lm_y, culvert.Elevation.DSIL + dn + culvert.Thickness.Ts_pipe + culvert.Thickness.H_head);

            var bigSection = new Point3dCollection { m13, m15, m132, m130 };
            var smallSection = new Point3dCollection { m29, m31, m131, m129 };

            Polyline3d entranceStructureOne = new Polyline3d(Poly3dType.SimplePoly, bigSection, true);
            Polyline3d entranceStructureTwo = new Polyline3d(Poly3dType.SimplePoly, smallSection, true);

            var styles = new DBObjectCollection();
            entranceStructureOne.Explode(styles);
            culvert.Components.DsRegion = Region.CreateFromCurves(styles)[0] as Region;

            var reg = new DBObjectCollection();
            entranceStructureTwo.Explode(reg);
            culvert.Components.UsRegion = Region.CreateFromCurves(reg)[0] as Region;

            Plane planeUs = new Plane(culvert.Components.UsRegion.GetPlane().PointOnPlane, -culvert.Components.UsRegion.GetPlane().Normal);
            Plane planeDs = new Plane(culvert.Components.DsRegion.GetPlane().PointOnPlane, culvert.Components.DsRegion.GetPlane().Normal);

            // Same trim-between-planes step as the box, including the volume fallback.
            var BoxOne = tmpl.Clone() as Solid3d;
            var BoxTwo = tmpl.Clone() as Solid3d;

            BoxOne.Slice(planeUs, false);
            BoxTwo.Slice(planeDs, false);

            BoxOne.BooleanOperation(BooleanOperationType.BoolIntersect, BoxTwo);

            var vv = BoxOne.MassProperties;
            if (vv.Volume < 0.1)
            {
                BoxOne = tmpl.Clone() as Solid3d;
                BoxTwo = tmpl.Clone() as Solid3d;

                planeUs = new Plane(culvert.Components.UsRegion.GetPlane().PointOnPlane, culvert.Components.UsRegion.GetPlane().Normal);
                planeDs = new Plane(culvert.Components.DsRegion.GetPlane().PointOnPlane, culvert.Components.DsRegion.GetPlane().Normal);

                BoxOne.Slice(planeUs, false);
                BoxTwo.Slice(planeDs, false);

                BoxOne.BooleanOperation(BooleanOperationType.BoolSubtract, BoxTwo);
            }

            culvert.Components.DummyBody = tmpl;
            culvert.Components.CulvertBody = BoxOne;
        }
    }
    catch (Exception ex)
    {
        // Shows the message and stack trace in the active editor, then rethrows so the calling
        // sequence stops.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("Error: " + ex.Message + "\n" + ex.StackTrace);
        throw;
    }
}
#endregion

#region Developer Creating the faces culvert solid
/// <summary>
/// Makes the two headwalls by extruding the head regions by Ts_head, with opposite signs at the two
/// ends. It then subtracts the untrimmed barrel and keeps the separated piece whose top reaches
/// highest. Pieces that stop lower, such as those left inside the barrel openings, are dropped. It
/// needs UsRegion, DsRegion and DummyBody from CreateCulvertBody.
/// </summary>
public static void CreateFaces(Culvert culvert)
{
    try
    {
        Solid3d FaceDsSolidF = new Solid3d();
        FaceDsSolidF.Extrude(culvert.Components.DsRegion, -culvert.Thickness.Ts_head, 0.0);

		Solid3d FaceUsSolidB = new Solid3d();
		FaceUsSolidB.Extrude(culvert.Components.UsRegion, culvert.Thickness.Ts_head, 0.0);

		Solid3d[] usPieces = Array.Empty<Solid3d>();
		Solid3d[] dsPieces = Array.Empty<Solid3d>();

		List<double> usTops = new List<double>();
		List<double> dsTops = new List<double>();

		// Fresh clones are passed to each subtraction, so DummyBody itself is not consumed.
		Solid3d boxCopy = (culvert.Components.DummyBody.Clone() as Solid3d);

		FaceUsSolidB.BooleanOperation(BooleanOperationType.BoolSubtract, (boxCopy.Clone() as Solid3d));
		FaceDsSolidF.BooleanOperation(BooleanOperationType.BoolSubtract, (boxCopy.Clone() as Solid3d));

		// SeparateBody splits the slab into its disconnected lumps after the barrel is cut out.
		usPieces = FaceUsSolidB.SeparateBody();
		dsPieces = FaceDsSolidF.SeparateBody();

		foreach (Solid3d piece in usPieces)
		{
			usTops.Add(piece.GeometricExtents.MaxPoint.Z);
		}

		// If nothing remains, Max on the empty list throws, and the catch reports the error and
		// rethrows it.
		FaceUsSolidB = usPieces[usTops.IndexOf(usTops.Max())];

		foreach (Solid3d piece in dsPieces)
		{
			dsTops.Add(piece.GeometricExtents.MaxPoint.Z);
		}

		FaceDsSolidF = dsPieces[dsTops.IndexOf(dsTops.Max())];

        culvert.Components.FaceUs = FaceUsSolidB;
        culvert.Components.FaceDs = FaceDsSolidF;
    }
    catch (Exception ex)
    {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("Error: " + ex.Message + "\n" + ex.StackTrace);
        throw;
    }
}
#endregion

#region Developer Creating the rest culvert solid
/// <summary>
/// Builds the downstream wing walls, each a loft from a full-height section at the corner to a
/// section WallLength away along its skewed angle. A triangular prism is added at the foot of each
/// wall, and a floor slab is made between the wall feet. Corners [0] and [3] of CulvertExtent are
/// used, so PrepareGeometry and CreateFaces must run first. The walls, FaceDs and floor are united
/// into ExitBody.
/// </summary>
public static void CreateExitStructure(Culvert culvert)
{
    try
    {
        // Fixed at 0, so the walls start exactly at the invert.
        double PlusBottomDepth = 0.0;
        LoftOptions loftOptions = new LoftOptions();

        double rightAngle = culvert.Wall.SkewedDSRightWallAngle * Math.PI / 180.0;
        double wallRightDS = culvert.Wall.DSRightWallLength;

        // Top of the wall sections at the headwall: the barrel top plus H_head, using Rise +
        // Ts_top for a box and Diameter + Ts_pipe for a pipe.
        double y = culvert.Elevation.DSIL + culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head;

        if (culvert.Type == CulvertType.Box)
        {
            y = culvert.Elevation.DSIL + culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head;
        }
        else if (culvert.Type == CulvertType.Pipe)
        {
            y = culvert.Elevation.DSIL + culvert.Geometry.Diameter + culvert.Thickness.Ts_pipe + culvert.Thickness.H_head;
        }

        // Right wall at the start of the extent
        Point3d extRight = culvert.Entities.CulvertExtent[0];

        // Near section of the right wall: the corner and a point Tw_wall away perpendicular to the
        // wall direction (−sin, +cos), each from invert up to y.
        var navDsBB = new Point3d(extRight.X, extRight.Y, culvert.Elevation.DSIL - PlusBottomDepth);
        var navDsB = new Point3d(navDsBB.X - culvert.Thickness.Tw_wall * Math.Sin(rightAngle), navDsBB.Y + culvert.Thickness.Tw_wall * Math.Cos(rightAngle), culvert.Elevation.DSIL - PlusBottomDepth);
        var navDsF = new Point3d(navDsB.X, navDsB.Y, y);
        var navDsFF = new Point3d(navDsBB.X, navDsBB.Y, y);

        var dss_DS = new Point3dCollection { navDsBB, navDsFF, navDsF, navDsB };
        Polyline3d pSection_DS1 = new Polyline3d(Poly3dType.SimplePoly, dss_DS, true);

        // Far end of the wall, WallLength along the direction (cos, sin) of the skewed angle.
        // Example: angle 60 and length 5 give an offset of (2.5, 4.33).
        var navUsBB = new Point3d(extRight.X + wallRightDS * Math.Cos(rightAngle), extRight.Y + wallRightDS * Math.Sin(rightAngle), culvert.Elevation.DSIL);
        var navUsB = new Point3d(navUsBB.X - culvert.Thickness.Tw_wall * Math.Sin(rightAngle), navUsBB.Y + culvert.Thickness.Tw_wall * Math.Cos(rightAngle), culvert.Elevation.DSIL);

        // With DS_Connection true the far section keeps full height; otherwise it is only 0.1
        // tall, so the wall top slopes down toward the end.
        double WzusB22 = culvert.DS_Connection ? y : culvert.Elevation.DSIL + 0.1;

        var navUsF = new Point3d(navUsB.X, navUsB.Y, WzusB22);
        var navUsFF = new Point3d(navUsBB.X, navUsBB.Y, WzusB22);

        var dss_US = new Point3dCollection { navUsBB, navUsFF, navUsF, navUsB };
        Polyline3d pSection_US1 = new Polyline3d(Poly3dType.SimplePoly, dss_US, true);

        Solid3d r = new Solid3d();
        r.CreateLoftedSolid([pSection_DS1, pSection_US1], [], null, loftOptions);

        // The triangle between the corner, the wall's inner edge and a point Tw_wall back along −X
        // is raised to full height. It fills the wedge between the wall start and the headwall.
        var navDsT = new Point3d(extRight.X - culvert.Thickness.Tw_wall, extRight.Y, culvert.Elevation.DSIL - PlusBottomDepth);

        var faceOneOutlet = new Point3dCollection { navDsBB, navDsB, navDsT };
        Polyline3d pSection_FaceOneOutlet = new Polyline3d(Poly3dType.SimplePoly, faceOneOutlet, true);

        DBObjectCollection curves1 = new DBObjectCollection();
        pSection_FaceOneOutlet.Explode(curves1);
        Region s1 = Region.CreateFromCurves(curves1)[0] as Region;

        Solid3d t1 = new Solid3d();
        if (culvert.Type == CulvertType.Box)
        {
            t1.Extrude(s1, culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head + PlusBottomDepth, 0.0);
        }
        else if (culvert.Type == CulvertType.Pipe)
        {
            t1.Extrude(s1, culvert.Geometry.Diameter + culvert.Thickness.Ts_pipe + culvert.Thickness.H_head + PlusBottomDepth, 0.0);
        }

        r.BooleanOperation(BooleanOperationType.BoolUnite, t1);

        // Left wall at the end of the extent
        double leftAngle = culvert.Wall.SkewedDSLeftWallAngle * Math.PI / 180.0;
        double wallLeftDS = culvert.Wall.DSLeftWallLength;

        double leftWallTop = culvert.Elevation.DSIL + culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head;

        if (culvert.Type == CulvertType.Box)
        {
            leftWallTop = culvert.Elevation.DSIL + culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head;
        }
        else if (culvert.Type == CulvertType.Pipe)
        {
            leftWallTop = culvert.Elevation.DSIL + culvert.Geometry.Diameter + culvert.Thickness.Ts_pipe + culvert.Thickness.H_head;
        }

        // The left wall mirrors the right one: the perpendicular offset takes the opposite sign,
        // and the triangle point goes Tw_wall toward +X.
        Point3d extLeft = culvert.Entities.CulvertExtent[3];

        var navDsBold = new Point3d(extLeft.X, extLeft.Y, culvert.Elevation.DSIL - PlusBottomDepth);
        var navDsB2 = new Point3d(navDsBold.X + culvert.Thickness.Tw_wall * Math.Sin(leftAngle), navDsBold.Y - culvert.Thickness.Tw_wall * Math.Cos(leftAngle), culvert.Elevation.DSIL - PlusBottomDepth);
        var navDsB22 = new Point3d(navDsB2.X, navDsB2.Y, leftWallTop);
        var navDsBold22 = new Point3d(extLeft.X, extLeft.Y, leftWallTop);

        var dss_DS2 = new Point3dCollection { navDsBold, navDsBold22, navDsB22, navDsB2 };
        Polyline3d pSection_DS2 = new Polyline3d(Poly3dType.SimplePoly, dss_DS2, true);

        var navUsBBold = new Point3d(extLeft.X + wallLeftDS * Math.Cos(leftAngle), extLeft.Y + wallLeftDS * Math.Sin(leftAngle), culvert.Elevation.DSIL);
        var navUsBB2 = new Point3d(navUsBBold.X + culvert.Thickness.Tw_wall * Math.Sin(leftAngle), navUsBBold.Y - culvert.Thickness.Tw_wall * Math.Cos(leftAngle), culvert.Elevation.DSIL);

        double _WzusBB22 = culvert.DS_Connection ? leftWallTop : culvert.Elevation.DSIL + 0.1;

        var navUsBB22 = new Point3d(navUsBB2.X, navUsBB2.Y, _WzusBB22);
        var navUsBBold22 = new Point3d(navUsBBold.X, navUsBBold.Y, _WzusBB22);

        var dss_US2 = new Point3dCollection { navUsBBold, navUsBBold22, navUsBB22, navUsBB2 };
        Polyline3d pSection_US2 = new Polyline3d(Poly3dType.SimplePoly, dss_US2, true);

        Solid3d r2 = new Solid3d();
        r2.CreateLoftedSolid([pSection_DS2, pSection_US2], [], null, loftOptions);

        var navDsT2 = new Point3d(extLeft.X + culvert.Thickness.Tw_wall, extLeft.Y, culvert.Elevation.DSIL - PlusBottomDepth);

        var faceTwoOutlet = new Point3dCollection { navDsBold, navDsB2, navDsT2 };
        Polyline3d pSection_FaceTwoOutlet = new Polyline3d(Poly3dType.SimplePoly, faceTwoOutlet, true);

        DBObjectCollection curves2 = new DBObjectCollection();
        pSection_FaceTwoOutlet.Explode(curves2);
        Region s2 = Region.CreateFromCurves(curves2)[0] as Region;

        Solid3d t2 = new Solid3d();
        if (culvert.Type == CulvertType.Box)
        {
            t2.Extrude(s2, culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head + PlusBottomDepth, 0.0);
        }
        else if (culvert.Type == CulvertType.Pipe)
        {
            t2.Extrude(s2, culvert.Geometry.Diameter + culvert.Thickness.Ts_pipe + culvert.Thickness.H_head + PlusBottomDepth, 0.0);
        }

        r2.BooleanOperation(BooleanOperationType.BoolUnite, t2);

        // Floor between the walls
        var BuildPcO1 = new Point3d(extRight.X, extRight.Y, culvert.Elevation.DSIL);
        // The floor outline runs from the right corner out along the right wall's feet, across to
        // the left wall's feet and back to the left corner, all at DSIL.
        var BuildPcO2 = new Point3d(navUsBB.X, navUsBB.Y, culvert.Elevation.DSIL);
        var BuildPcO3 = new Point3d(navUsB.X, navUsB.Y, culvert.Elevation.DSIL);
        var BuildPcO4 = new Point3d(navUsBB2.X, navUsBB2.Y, culvert.Elevation.DSIL);
        var BuildPcO = new Point3d(navUsBBold.X, navUsBBold.Y, culvert.Elevation.DSIL);
        var BuildPc = new Point3d(extLeft.X, extLeft.Y, culvert.Elevation.DSIL);

        var floorOutlet = new Point3dCollection { BuildPcO1, BuildPcO2, BuildPcO3, BuildPcO4, BuildPcO, BuildPc };
        Polyline3d pSection_FaceTwoOutlet1 = new Polyline3d(Poly3dType.SimplePoly, floorOutlet, true);

        DBObjectCollection curves3 = new DBObjectCollection();
        pSection_FaceTwoOutlet1.Explode(curves3);
        Region s3 = Region.CreateFromCurves(curves3)[0] as Region;

        Solid3d t3 = new Solid3d();
        // The negative distance extrudes the floor against the region normal by Ts_floor.
        t3.Extrude(s3, -culvert.Thickness.Ts_floor, 0.0);

        culvert.Components.WallDsRight = r;
        culvert.Components.WallDsLeft = r2;
        culvert.Components.FloorDs = t3;

        // Clones are united, so WallDsRight, WallDsLeft, FaceDs and FloorDs stay as separate
        // stored components.
        culvert.Components.ExitBody.BooleanOperation(BooleanOperationType.BoolUnite, culvert.Components.WallDsRight.Clone() as Solid3d);
        culvert.Components.ExitBody.BooleanOperation(BooleanOperationType.BoolUnite, culvert.Components.WallDsLeft.Clone() as Solid3d);
        culvert.Components.ExitBody.BooleanOperation(BooleanOperationType.BoolUnite, culvert.Components.FaceDs.Clone() as Solid3d);
        culvert.Components.ExitBody.BooleanOperation(BooleanOperationType.BoolUnite, culvert.Components.FloorDs.Clone() as Solid3d);

    }
    catch (Exception ex)
    {
        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("Error: " + ex.Message + "\n" + ex.StackTrace);
        throw;
    }
}

/// <summary>
/// Builds the upstream wing walls and floor the same way as CreateExitStructure, from corners [2]
/// (left) and [1] (right) at USIL, using the upstream skewed angles and US_Connection. The results
/// are united into EntranceBody. Unlike the other build methods, it has no catch that reports to
/// the editor.
/// </summary>
public static void CreateEntranceStructure(Culvert culvert)
{
    double PlusBottomDepth = 0.0;
    // Height of a wall's far end above the invert when US_Connection is false.
    double connGap = 0.1;
    LoftOptions loftOptions = new LoftOptions();

    double leftAngle = culvert.Wall.SkewedUSLeftWallAngle * Math.PI / 180.0;
    double wallLeftUS = culvert.Wall.USLeftWallLength;

    double y = culvert.Elevation.USIL + culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head;

    if (culvert.Type == CulvertType.Box)
    {
        y = culvert.Elevation.USIL + culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head;
    }
    else if (culvert.Type == CulvertType.Pipe)
    {
        y = culvert.Elevation.USIL + culvert.Geometry.Diameter + culvert.Thickness.Ts_pipe + culvert.Thickness.H_head;
    }

    // Left wall
    Point3d extLeft = culvert.Entities.CulvertExtent[2];

    // The left wall's section offsets by (−sin, +cos) of its angle, and its far end lies
    // WallLength along (cos, sin).
    var navUsBB = new Point3d(extLeft.X, extLeft.Y, culvert.Elevation.USIL - PlusBottomDepth);
    var navUsB = new Point3d(navUsBB.X - culvert.Thickness.Tw_wall * Math.Sin(leftAngle), navUsBB.Y + culvert.Thickness.Tw_wall * Math.Cos(leftAngle), culvert.Elevation.USIL - PlusBottomDepth);
    var navUsF = new Point3d(navUsB.X, navUsB.Y, y);
    var navUsFF = new Point3d(navUsBB.X, navUsBB.Y, y);

    var faceOne = new Point3dCollection { navUsBB, navUsFF, navUsF, navUsB };
    Polyline3d pSection_FaceOne = new Polyline3d(Poly3dType.SimplePoly, faceOne, true);

    var navUsBBb = new Point3d(extLeft.X + wallLeftUS * Math.Cos(leftAngle), extLeft.Y + wallLeftUS * Math.Sin(leftAngle), culvert.Elevation.USIL);
    var navUsBb = new Point3d(navUsBBb.X - culvert.Thickness.Tw_wall * Math.Sin(leftAngle), navUsBBb.Y + culvert.Thickness.Tw_wall * Math.Cos(leftAngle), culvert.Elevation.USIL);

    // Full height at the far end when connected, otherwise 0.1 above the invert.
    double _WzusEB22 = culvert.US_Connection ? y : culvert.Elevation.USIL + connGap;

    var navUsFb = new Point3d(navUsBb.X, navUsBb.Y, _WzusEB22);
    var navUsFFb = new Point3d(navUsBBb.X, navUsBBb.Y, _WzusEB22);

    var faceTwo = new Point3dCollection { navUsBBb, navUsFFb, navUsFb, navUsBb };
    Polyline3d pSection_FaceTwo = new Polyline3d(Poly3dType.SimplePoly, faceTwo, true);

    Solid3d w = new Solid3d();
    w.CreateLoftedSolid([pSection_FaceOne, pSection_FaceTwo], [], null, loftOptions);

    // Foot triangle reaching Tw_wall toward +X from the left corner, raised to full height so the
    // wall meets the headwall.
    var navUsT = new Point3d(extLeft.X + culvert.Thickness.Tw_wall, extLeft.Y, culvert.Elevation.USIL - PlusBottomDepth);

    var faceLeftEnd = new Point3dCollection { navUsBB, navUsB, navUsT };
    Polyline3d pSection_FaceLeftEnd = new Polyline3d(Poly3dType.SimplePoly, faceLeftEnd, true);

    DBObjectCollection curves1 = new DBObjectCollection();
    pSection_FaceLeftEnd.Explode(curves1);
    Region region = Region.CreateFromCurves(curves1)[0] as Region;

    Solid3d t1 = new Solid3d();
    if (culvert.Type == CulvertType.Box)
    {
        t1.Extrude(region, culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head, 0.0);
    }
    else if (culvert.Type == CulvertType.Pipe)
    {
        t1.Extrude(region, culvert.Geometry.Diameter + culvert.Thickness.Ts_pipe + culvert.Thickness.H_head, 0.0);
    }

    w.BooleanOperation(BooleanOperationType.BoolUnite, t1);

    // Right wall
    double rightAngle = culvert.Wall.SkewedUSRightWallAngle * Math.PI / 180.0;
    double wallRightUS = culvert.Wall.USRightWallLength;

    Point3d extRight = culvert.Entities.CulvertExtent[1];

    var navUsB2 = new Point3d(extRight.X, extRight.Y, culvert.Elevation.USIL - PlusBottomDepth);
    // The right wall offsets by (+sin, −cos), mirroring the left wall, and its foot triangle
    // reaches Tw_wall toward −X.
    var navUsBB2 = new Point3d(navUsB2.X + culvert.Thickness.Tw_wall * Math.Sin(rightAngle), navUsB2.Y - culvert.Thickness.Tw_wall * Math.Cos(rightAngle), culvert.Elevation.USIL - PlusBottomDepth);
    var navUsFF2 = new Point3d(navUsBB2.X, navUsBB2.Y, y);
    var navUsF2 = new Point3d(navUsB2.X, navUsB2.Y, y);

    var faceThree = new Point3dCollection { navUsB2, navUsF2, navUsFF2, navUsBB2 };
    Polyline3d pSection_FaceThree = new Polyline3d(Poly3dType.SimplePoly, faceThree, true);

    var navUsBB10 = new Point3d(extRight.X + wallRightUS * Math.Cos(rightAngle), extRight.Y + wallRightUS * Math.Sin(rightAngle), culvert.Elevation.USIL);
    var navUsB10 = new Point3d(navUsBB10.X + culvert.Thickness.Tw_wall * Math.Sin(rightAngle), navUsBB10.Y - culvert.Thickness.Tw_wall * Math.Cos(rightAngle), culvert.Elevation.USIL);

    double WzusB20 = culvert.US_Connection ? y : culvert.Elevation.USIL + connGap;

    var navUsF10 = new Point3d(navUsB10.X, navUsB10.Y, WzusB20);
    var navUsFF10 = new Point3d(navUsBB10.X, navUsBB10.Y, WzusB20);

    var faceFour = new Point3dCollection { navUsBB10, navUsFF10, navUsF10, navUsB10 };
    Polyline3d pSection_FaceFour = new Polyline3d(Poly3dType.SimplePoly, faceFour, true);

    Solid3d w2 = new Solid3d();
    w2.CreateLoftedSolid([pSection_FaceThree, pSection_FaceFour], [], null, loftOptions);

    var navUsT2 = new Point3d(extRight.X - culvert.Thickness.Tw_wall, extRight.Y, culvert.Elevation.USIL - PlusBottomDepth);

    var faceRightEnd = new Point3dCollection { navUsB2, navUsBB2, navUsT2 };
    Polyline3d pSection_FaceRightEnd = new Polyline3d(Poly3dType.SimplePoly, faceRightEnd, true);

    DBObjectCollection curves2 = new DBObjectCollection();
    pSection_FaceRightEnd.Explode(curves2);
    Region region2 = Region.CreateFromCurves(curves2)[0] as Region;

    Solid3d t2 = new Solid3d();
    if (culvert.Type == CulvertType.Box)
    {
        t2.Extrude(region2, culvert.Geometry.Rise + culvert.Thickness.Ts_top + culvert.Thickness.H_head, 0.0);
    }
    else if (culvert.Type == CulvertType.Pipe)
    {
        t2.Extrude(region2, culvert.Geometry.Diameter + culvert.Thickness.Ts_pipe + culvert.Thickness.H_head, 0.0);
    }

    w2.BooleanOperation(BooleanOperationType.BoolUnite, t2);

    // Floor between the walls
    var BuildPs1 = new Point3d(extLeft.X, extLeft.Y, culvert.Elevation.USIL);
    // Floor outline along the wall feet from the left corner round to the right corner, at USIL.
    var BuildPs2 = new Point3d(navUsBBb.X, navUsBBb.Y, culvert.Elevation.USIL);
    var BuildPs3 = new Point3d(navUsBb.X, navUsBb.Y, culvert.Elevation.USIL);
    var BuildPs4 = new Point3d(navUsB10.X, navUsB10.Y, culvert.Elevation.USIL);
    var BuildPs5 = new Point3d(navUsBB10.X, navUsBB10.Y, culvert.Elevation.USIL);
    var BuildPs6 = new Point3d(extRight.X, extRight.Y, culvert.Elevation.USIL);

    var floorInlet = new Point3dCollection { BuildPs1, BuildPs2, BuildPs3, BuildPs4, BuildPs5, BuildPs6 };
    Polyline3d pSection_FloorInlet = new Polyline3d(Poly3dType.SimplePoly, floorInlet, true);

    DBObjectCollection curves3 = new DBObjectCollection();
    pSection_FloorInlet.Explode(curves3);
    Region region3 = Region.CreateFromCurves(curves3)[0] as Region;

    Solid3d t3 = new Solid3d();
    t3.Extrude(region3, -culvert.Thickness.Ts_floor, 0.0);

    culvert.Components.WallUsLeft = w;
    culvert.Components.WallUsRight = w2;
    culvert.Components.FloorUs = t3;
    // The stored wall, face and floor solids themselves are passed here, not clones as in the exit
    // step.
    culvert.Components.EntranceBody.BooleanOperation(BooleanOperationType.BoolUnite, culvert.Components.WallUsLeft);
    culvert.Components.EntranceBody.BooleanOperation(BooleanOperationType.BoolUnite, culvert.Components.WallUsRight);
    culvert.Components.EntranceBody.BooleanOperation(BooleanOperationType.BoolUnite, culvert.Components.FaceUs);
    culvert.Components.EntranceBody.BooleanOperation(BooleanOperationType.BoolUnite, culvert.Components.FloorUs);
}
#endregion

#region Developer Rotating and Moving Culvert Body
/// <summary>
/// Joins or groups the barrel parts according to Continous. It turns them from DummyVector to
/// CulvertVector, with SkewOut as the extra angle, through RotateManualEntitiesToMatchVector. It
/// adds three flow arrows turned the same way and moves everything from the local origin to
/// CulvertCenterPoint. The moved list becomes FinalCulvert.
/// </summary>
public static void RotateAndMoveCulvertManual(Culvert culvert)
{
    List<Entity> bodies = new List<Entity>();

    // Arrow offset along local Y. Example: TotalLength 40 gives 30, so arrows sit at +30, 0 and
    // −30, beyond each end and at the center.
    double sz = culvert.Geometry.TotalLength * 0.5 + 10;

    Vector3d dummyVector = culvert.Entities.DummyVector;
    Vector3d culvertVector = culvert.Entities.CulvertVector;

    Entity arr = CreateFlowArrowLocal(culvert, 1.5, 0.15, sz);
    Entity az = CreateFlowArrowLocal(culvert, 1.5, 0.15, 0);
    Entity ast = CreateFlowArrowLocal(culvert, 1.5, 0.15, 0 - sz);

    // Uniting EntranceBody and ExitBody into CulvertBody makes a single output solid. Otherwise
    // all three are rotated and moved as separate entities.
    if (culvert.Continous)
    {
        culvert.Components.CulvertBody.BooleanOperation(BooleanOperationType.BoolUnite, culvert.Components.EntranceBody);
        culvert.Components.CulvertBody.BooleanOperation(BooleanOperationType.BoolUnite, culvert.Components.ExitBody);
        bodies = new List<Entity> { culvert.Components.CulvertBody };
    }
    else
    {
        bodies = new List<Entity> { culvert.Components.CulvertBody, culvert.Components.EntranceBody, culvert.Components.ExitBody };
    }

    var rotResult = CulvertHelpers.RotateManualEntitiesToMatchVector(bodies, dummyVector, culvertVector, new Point3d(0, 0, 0), culvert.Geometry.SkewOut);
    var rotatedBodies = rotResult.Item1;

    // The arrows are already turned onto DummyVector by CreateFlowArrowLocal; this second turn
    // takes them onto CulvertVector.
    var rotArrows = CulvertHelpers.RotateEntitiesToMatchVector(
        [arr, az, ast],
        culvert.Entities.DummyVector,
        culvert.Entities.CulvertVector,
        new Point3d(0, 0, 0)
    );
    var rotatedArrows = rotArrows.Item1;

    List<Entity> allEntities = new List<Entity>();
    allEntities.AddRange(rotatedBodies);
    allEntities.AddRange(rotatedArrows);

    // Solids and arrows share one move from the origin to the center point, so they stay aligned.
    List<Entity> movedEntities = CulvertHelpers.MoveMultiEntitiesByPoints(allEntities, new Point3d(0, 0, 0), culvert.Entities.CulvertCenterPoint);

    culvert.Components.FinalCulvert = movedEntities;
}

/// <summary>
/// Same steps as the manual variant, except that the solids are turned from DummyVector to
/// NormalVector while the arrows are turned to CulvertVector. After automatic preparation
/// DummyVector is +Y, so the local downstream side is turned onto NormalVector.
/// </summary>
public static void RotateAndMoveCulvertAutomatic(Culvert culvert)
{
    double sz = culvert.Geometry.TotalLength * 0.5 + 10;

    Entity arr = CreateFlowArrowLocal(culvert, 1.5, 0.15, sz);
    Entity az  = CreateFlowArrowLocal(culvert, 1.5, 0.15, 0);
    Entity ast = CreateFlowArrowLocal(culvert, 1.5, 0.15, 0 - sz);

    List<Entity> bodies;

    if (culvert.Continous)
    {
        culvert.Components.CulvertBody
            .BooleanOperation(BooleanOperationType.BoolUnite, culvert.Components.EntranceBody);
        culvert.Components.CulvertBody
            .BooleanOperation(BooleanOperationType.BoolUnite, culvert.Components.ExitBody);

        bodies = [culvert.Components.CulvertBody];
    }
    else
    {
        bodies = [
            culvert.Components.CulvertBody,
            culvert.Components.EntranceBody,
            culvert.Components.ExitBody
        ];
    }

    var rotResult = CulvertHelpers.RotateEntitiesToMatchVector(
        bodies,
        culvert.Entities.DummyVector,
        culvert.Entities.NormalVector,
        new Point3d(0, 0, 0)
    );
    var combinedEntities = rotResult.Item1;

    var rotArrows = CulvertHelpers.RotateEntitiesToMatchVector(
        [arr, az, ast],
        culvert.Entities.DummyVector,
        culvert.Entities.CulvertVector,
        new Point3d(0, 0, 0)
    );
    var rotatedArrows = rotArrows.Item1;

    List<Entity> finalAll = new List<Entity>();
    finalAll.AddRange(combinedEntities);
    finalAll.AddRange(rotatedArrows);

    List<Entity> movedEntities = CulvertHelpers.MoveMultiEntitiesByPoints(
        finalAll,
        new Point3d(0, 0, 0),
        culvert.Entities.CulvertCenterPoint
    );

    culvert.Components.FinalCulvert = movedEntities;
}
#endregion

#region Preparation method of culvert
/// <summary>
/// Fills the culvert's derived values before any solids are built. With isManual true, it takes the
/// center from the centerline and alignment (or the centerline midpoint), splits TotalLength in
/// half and computes corners and wall angles from the entered skew. Otherwise it intersects the
/// centerline with the alignment, both road edges and both daylight lines, then derives inverts,
/// lengths, cover, skew and wall lengths. Invalid elevations throw.
/// </summary>
public static void PrepareGeometry(Culvert culvert, Transaction tr, Editor ed, bool isManual)
{
    var tmplCenterline = culvert.Entities.CulvertCenterLine;

    // Entered values are captured first and written back at the end, so they survive whatever the
    // steps in between overwrite.
    string name       = culvert.Name;
    bool us_isCon     = culvert.US_Connection;
    bool ds_isCon     = culvert.DS_Connection;
    CulvertType p     = culvert.Type;
    bool isCon        = culvert.Continous;

    System.Double dia = culvert.Geometry.Diameter;
    double wd   = culvert.Geometry.Width;
    double hg   = culvert.Geometry.Rise;
    int noc     = culvert.Geometry.Cells;

    System.Double sk_rwL_ds = culvert.Wall.DSRightWallAngle;
    System.Double sk_lwL_ds = culvert.Wall.DSLeftWallAngle;
    System.Double sk_lwL_us = culvert.Wall.USLeftWallAngle;
    System.Double sk_rwL_us = culvert.Wall.USRightWallAngle;

    System.Double tw_int = culvert.Thickness.Tw_int;
    System.Double tw_ext = culvert.Thickness.Tw_ext;
    System.Double ts_slT = culvert.Thickness.Ts_top;
    System.Double ts_slB = culvert.Thickness.Ts_bottom;
    System.Double ts_sl  = culvert.Thickness.Ts_pipe;
    System.Double ts_flB = culvert.Thickness.Ts_head;
    System.Double hfsT   = culvert.Thickness.H_head;
    System.Double KeyDepth   = culvert.Thickness.KeyDepth;
    System.Double g_int  = culvert.Thickness.Gap_int;
    System.Double ts_floor   = culvert.Thickness.Ts_floor;
    System.Double tw_wall    = culvert.Thickness.Tw_wall;
    double go            = culvert.Thickness.Gap_ext;

    // --- Manual όταν isManual == true ---
    if (isManual)
    {
        // Ελέγχοι μήκους
        if (culvert.Geometry.TotalLength <= 0.0)
        {
            throw new System.Exception("Total Length to build culvert body is 0m.");
        }

        double usl = culvert.Elevation.USIL;
        double dsl = culvert.Elevation.DSIL;
        double tl = culvert.Geometry.TotalLength;

        double slp_lsW = tl * 0.5;
        double sls_rvW = tl * 0.5;

        // TotalWidth is recomputed from the cell settings, so any entered value is replaced.
        if (culvert.Type == CulvertType.Box)
        {
            culvert.Geometry.TotalWidth = culvert.Geometry.Cells * culvert.Geometry.Width
                                            + 2 * culvert.Thickness.Tw_ext
                                            + System.Math.Max(0, culvert.Geometry.Cells - 1) * culvert.Thickness.Tw_int;
        }
        else
        {
            culvert.Geometry.TotalWidth = culvert.Geometry.Cells * (culvert.Geometry.Diameter + 2 * culvert.Thickness.Ts_pipe)
                                            + System.Math.Max(0, culvert.Geometry.Cells - 1) * culvert.Thickness.Gap_int;
        }

        // Προσδιορισμός center point
        Point3d ipm;
        // The center is where the centerline meets the alignment when both exist; with only a
        // centerline it is the centerline midpoint.
        if (tmplCenterline != null && culvert.Entities.Alignment != null)
        {
            ipm = CulvertHelpers.LinesIntersection(tmplCenterline, culvert.Entities.Alignment, tr, ed);
        }
        else if (tmplCenterline != null)
        {
            ipm = CulvertHelpers.GetCenterlineMidpoint(tmplCenterline);
        }
        else
        {
            // Αν δεν έχει Alignment ή Centerline, δεν μπορεί να βρει intersection
            throw new System.Exception("Insufficient input data to determine culvert position (Centerline/Alignment).");
        }

        // The center sits at the mean of the two inverts. Example: USIL 100 and DSIL 99 give Z
        // 99.5.
        double z1 = 0.5 * (usl + dsl);
        ipm = new Point3d(ipm.X, ipm.Y, z1);
        culvert.Entities.CulvertCenterPoint = ipm;

        // Νορμάλ διανύσματα
        Vector3d line1Dir = Vector3d.XAxis;
        // The direction is the centerline tangent at its midpoint, flattened to the plan. It falls
        // back to +X when there is no centerline or the tangent has zero length.
        if (tmplCenterline != null)
        {
            var d = CulvertHelpers.GetCenterlineTangentAtMidpoint(tmplCenterline);
            if (!d.IsZeroLength())
            {
                Vector3d dir = new Vector3d(d.X, d.Y, 0);
                line1Dir = dir.GetNormal();
            }
        }

        Vector3d zAxis = Vector3d.ZAxis;
        // Z × direction turns the plan direction 90° counterclockwise. Example: a direction of +X
        // gives a normal of +Y.
        Vector3d line2Dir = zAxis.CrossProduct(line1Dir);
        Vector3d normalDir = line2Dir.GetNormal();

        // Σταθμός (αν υπάρχει alignment, αλλιώς "0+000.000")
        string st = (culvert.Entities.Alignment != null)
            ? CulvertHelpers.GetStationFromAlignment(culvert.Entities.Alignment, ipm)
            : "0+000.000";
        culvert.Station = st;

        // Slope
        culvert.Geometry.Slope = (usl - dsl) / System.Math.Max(1e-6, tl);

        // Με βάση λαμβανόμενα από το χειροκίνητο
        culvert.Geometry.US_Length = slp_lsW;
        // Each half of TotalLength goes to one side of the center, so the center is always
        // mid-length in manual mode.
        culvert.Geometry.DS_Length = sls_rvW;

        // Skew is used when it is nonzero, otherwise SkewOut, and the choice is stored as SkewOut.
        // Geometry.Skew itself stays as entered, and CreateCulvertBody reads Skew.
        double skew = culvert.Geometry.Skew != 0 ? culvert.Geometry.Skew : culvert.Geometry.SkewOut;
        culvert.Geometry.SkewOut = skew;

        culvert.Entities.CulvertVector = line1Dir;
        culvert.Entities.NormalVector = normalDir;
        // The local reference direction is +Y turned by −SkewOut. RotateAndMoveCulvertManual
        // starts its rotation from it.
        culvert.Entities.DummyVector = CulvertHelpers.RotateVectorByAngle(Vector3d.YAxis, -culvert.Geometry.SkewOut);

        double xi1b = 0, xi = 0;

        // Corners use half of (TotalWidth + 2×Gap_ext), widened by 1/cos(skew). Example at skew 0,
        // TotalWidth 6.8, Gap_ext 0.3, DS_Length 20: the first corner is (3.7, 20).
        double TotalW = culvert.Geometry.TotalWidth;
        double deltaA = (skew * Math.PI / 180.0);
        xi = xi1b + culvert.Geometry.DS_Length * Math.Sin(deltaA)
                + (TotalW + go * 2) / 2.0 / Math.Cos(deltaA);
        double sj = 0;
        sj = sj + culvert.Geometry.DS_Length * Math.Cos(deltaA);

        double sxj = xi - culvert.Geometry.TotalLength * Math.Sin(deltaA);
        double syj = sj - culvert.Geometry.TotalLength * Math.Cos(deltaA);

        double xiu = xi1b - culvert.Geometry.US_Length * Math.Sin(deltaA)
                        - (TotalW + go * 2) / 2.0 / Math.Cos(deltaA);
        double syu = syj;

        double sxiu = xiu + culvert.Geometry.TotalLength * Math.Sin(deltaA);
        double syiu = sj;

        // These corners follow the CulvertExtent order: downstream +X, upstream +X, upstream −X,
        // downstream −X. Z is DSIL on the downstream pair and USIL on the upstream pair.
        Point3d newptUps1  = new Point3d(xi   , sj    , dsl   );
        Point3d newptUps2  = new Point3d(sxj  , syj   , usl   );
        Point3d newptDsns1 = new Point3d(xiu  , syu   , usl   );
        Point3d newptDsns2 = new Point3d(sxiu , syiu  , dsl   );

        culvert.Entities.CulvertExtent = new Point3dCollection { newptUps1, newptUps2, newptDsns1, newptDsns2 };

        // Στιβοτητα γωνιών
        double dsra = 90 - skew - sk_rwL_ds;
        // These are the same wall-angle formulas as automatic mode, using the chosen skew.
        double dsla = sk_lwL_ds - skew + 90;
        double usla = -90 - sk_lwL_us - skew;
        double usra = sk_rwL_us - 90 - skew;

        // Clamping keeps each angle off exactly 0 and 90.
        culvert.Wall.SkewedDSRightWallAngle = ClampSkewAngle(dsra);
        culvert.Wall.SkewedDSLeftWallAngle = ClampSkewAngle(dsla);
        culvert.Wall.SkewedUSLeftWallAngle = ClampSkewAngle(usla);
        culvert.Wall.SkewedUSRightWallAngle = ClampSkewAngle(usra);

        // Manual mode has no daylight data, so the daylight elevations repeat the inverts and all
        // cover values are 0.
        culvert.Elevation.DL_USIL = usl;
        culvert.Elevation.DL_DSIL = dsl;
        culvert.Elevation.Cover_US = 0.0;
        culvert.Elevation.Cover_DS = 0.0;
        culvert.Elevation.Cover_Av = 0.0;

        culvert.Name = name;
        culvert.US_Connection = us_isCon;
        culvert.DS_Connection = ds_isCon;
        culvert.Type = p;
        culvert.PrepMode = PreparationMode.Manual;
        culvert.Thickness.Tw_ext = tw_ext;
        culvert.Thickness.Tw_int = tw_int;
        culvert.Thickness.Ts_top = ts_slT;
        culvert.Thickness.Ts_bottom = ts_slB;
        culvert.Thickness.Ts_head = ts_flB;
        culvert.Thickness.H_head = hfsT;
        culvert.Thickness.KeyDepth = KeyDepth;
        culvert.Thickness.Ts_floor = ts_floor;
        culvert.Thickness.Tw_wall = tw_wall;
        culvert.Thickness.Ts_pipe = ts_sl;
        culvert.Thickness.Gap_ext = go;
        culvert.Continous = isCon;
        return;
    }
    //
    // --- ΤΕΛΟΣ Manual when isManual == true ---
    //

    Point3d primeIntLine = CulvertHelpers.LinesIntersection(tmplCenterline, culvert.Entities.Alignment, tr, ed);

    // The station comes from the alignment at the centerline crossing. Without an alignment, a
    // fixed explanatory text is stored instead.
    string sz = (culvert.Entities.Alignment != null)
        ? CulvertHelpers.GetStationFromAlignment(culvert.Entities.Alignment, primeIntLine)
        : "Alignment not present,there's no station data";

    Point3d ur1c = CulvertHelpers.LinesIntersection(tmplCenterline, culvert.Entities.RoadEdge1, tr, ed);
    Point3d dl1d = CulvertHelpers.LinesIntersection(tmplCenterline, culvert.Entities.Daylight1, tr, ed);

    Point3d ur2c = CulvertHelpers.LinesIntersection(tmplCenterline   , culvert.Entities.RoadEdge2, tr, ed);
    Point3d dl2d = CulvertHelpers.LinesIntersection(tmplCenterline   , culvert.Entities.Daylight2, tr, ed);

    // Ch is the 3D distance between the two daylight crossings, used for the daylight slope.
    double Ch  = dl1d.DistanceTo(dl2d);
    double dlMx = System.Math.Max(dl1d.Z, dl2d.Z);
    double dlMn = System.Math.Min(dl1d.Z, dl2d.Z);
    // dlEn is the higher daylight line and dlso the lower one. Later the upstream walls are cut
    // against dlEn and the downstream walls against dlso.
    Entity dlEn = (dl1d.Z > dl2d.Z) ? culvert.Entities.Daylight1 : culvert.Entities.Daylight2;
    Entity dlso = (dl1d.Z > dl2d.Z) ? culvert.Entities.Daylight2 : culvert.Entities.Daylight1;

    // Example: daylight crossings at 101 and 99 lying 40 apart give a slope of 0.05 and an angle
    // of about 2.86°.
    double sldl = (dlMx - dlMn) / Ch;
    double andl = (sldl == 0.0) ? 0.0 : (180.0 / System.Math.PI) * System.Math.Atan(sldl);

    Point3d highDl = (dl1d.Z > dl2d.Z) ? dl1d : dl2d;
    Point3d lowDl = (dl1d.Z > dl2d.Z) ? dl2d : dl1d;

    Point3d highUr = (dl1d.Z > dl2d.Z) ? ur1c : ur2c;
    Point3d lowUr = (dl1d.Z > dl2d.Z) ? ur2c : ur1c;

    // Rejects daylight above the road edge and a road-to-daylight drop over 20 on either side. A
    // drop is the road edge minus the daylight.
    if (highDl.Z > highUr.Z || lowDl.Z > lowUr.Z)
        throw new System.Exception("The daylight line is above the road edge-line. The program will stop the building process.");

    if (highUr.Z - highDl.Z > 20 || lowUr.Z - lowDl.Z > 20)
        throw new System.Exception("The difference in elevation between the daylight line and the road edge-line is too high. The program will stop the building process.");

    // Equal daylight elevations would give zero fall and no upstream side, so building stops.
    if (highDl.Z == lowDl.Z)
        throw new System.Exception("Something went wrong. The program will stop the building process.");

    if (highDl.Z - lowDl.Z > 20)
        throw new System.Exception("The daylight slope is too high. The program will stop the building process.");

    double lu1diff = highUr.Z - highDl.Z;
    double lu2diff = lowUr.Z - lowDl.Z;

    // The barrel height (Rise for a box, Diameter for a pipe) must fit between the daylight
    // crossing and the road edge on both sides.
    if ((p == CulvertType.Box && (hg > lu1diff || hg > lu2diff)) ||
        (p == CulvertType.Pipe && (dia > lu1diff || dia > lu2diff)))
    {
        throw new System.Exception("The pipe or box culvert diameter must be lower than the daylight of the alignment. The program will stop the building process.");
    }

    // Slope angles in degrees between road-edge and daylight crossings on each side, taken as
    // absolute values.
    double rof1 = System.Math.Abs(CulvertHelpers.GetSlopeInDegrees(highUr, highDl));
    double rof2 = System.Math.Abs(CulvertHelpers.GetSlopeInDegrees(lowUr , lowDl));

    // The horizontal run the embankment needs to climb from the daylight level to the barrel top.
    // Example: a 1:1.5 slope (tan 0.667) with Rise 1 and Ts_top 0.3 gives 1.3/0.667 ≈ 1.95.
    double hsr1 = (hg + ts_slT) / System.Math.Tan(rof1 * (Math.PI / 180.0));
    double hsr2 = (hg + ts_slT) / System.Math.Tan(rof2 * (Math.PI / 180.0));

    if (p == CulvertType.Pipe)
    {
        hsr1 = (dia + ts_sl) / System.Math.Tan(rof1 * (Math.PI / 180.0));
        hsr2 = (dia + ts_sl) / System.Math.Tan(rof2 * (Math.PI / 180.0));
    }

    // Plan distances from the center to each daylight crossing are measured with Z set to 0.
    Point3d sfp11 = new Point3d(primeIntLine.X, primeIntLine.Y, 0.0);

    Point3d muP1 = new Point3d(highDl.X, highDl.Y, 0.0);
    double chDs = muP1.DistanceTo(sfp11);

    Point3d muP2 = new Point3d(lowDl.X, lowDl.Y, 0.0);
    double chUp = muP2.DistanceTo(sfp11);

    // Each end length is the plan distance to the daylight minus that run. Example: 12 − 1.95 =
    // 10.05. The upstream value comes from the higher daylight.
    double Sax = chDs - hsr1;
    double Sbx = chUp - hsr2;

    double Sf = Sax;
    double Dc = Sbx;
    // The inverts are the daylight elevations themselves: the higher one upstream, the lower one
    // downstream.
    double usInvert = dlMx;
    double dsInvert = dlMn;

    // Cover is the road edge minus the barrel top on each side, recomputed per culvert type.
    double wdll = lowUr.Z - lowDl.Z;
    double wuwW = highUr.Z - highDl.Z;

    if (p == CulvertType.Box)
    {
        wdll = lowUr.Z - (dsInvert + hg + ts_slT);
        wuwW = highUr.Z - (usInvert + hg + ts_slT);
    }
    if (p == CulvertType.Pipe)
    {
        wdll = lowUr.Z - (dsInvert + dia + ts_sl);
        wuwW = highUr.Z - (usInvert + dia + ts_sl);
    }

    double tlxs = (wuwW + wdll) / 2.0;

    // GetSkewness returns two angles: the first is stored as SkewOut, the second is used as the
    // skew for all local geometry. GetSkewnessVectors supplies the culvert and normal directions.
    var kk = CulvertHelpers.GetSkewness(culvert.Entities.Alignment, primeIntLine, highDl, lowDl, dlso);
    var nk = CulvertHelpers.GetSkewnessVectors(culvert.Entities.Alignment, primeIntLine, highDl, lowDl, dlso);

    Vector3d culvertDir = nk.Item1;
    Vector3d normal  = nk.Item2;
    double skewOut   = kk.Item1;
    double sko       = kk.Item2;

    // A skew of exactly 90 would make every 1/cos term divide by zero.
    if (sko == 90)
    {
        throw new System.Exception("Culvert Skew can't be 90 degrees. The program will stop the building process.");
    }

    // The total length is the sum of both end lengths. wcw uses the same TotalWidth formula as
    // manual mode.
    double dwa = Sf + Dc;
    double wcw = (p == CulvertType.Box)
                    ? noc * wd + tw_ext * 2 + tw_int * (noc - 1)
                    : noc * (dia + ts_sl * 2) + g_int * (noc - 1);

    // Example: with skew 10 and 30 entered for every wall, the angles are 50, 110, −130 and −70.
    double rwd = 90 - sko - sk_rwL_ds;
    double lwd = sk_lwL_ds - sko + 90;
    double lwu = -90 - sk_lwL_us - sko;
    double rwu = sk_rwL_us - 90 - sko;

    rwd = ClampSkewAngle(rwd);
    lwd = ClampSkewAngle(lwd);
    lwu = ClampSkewAngle(lwu);
    rwu = ClampSkewAngle(rwu);

    double wxs_local = 0;
    // rs is the half width including Gap_ext. It is widened by 1/cos(skew) when placed along X.
    double rs = wcw * 0.5 + go;
    double os = 0;

    double wxs2_local, wxg;
    double deltaC = (sko * Math.PI / 180.0);
    // These four corners use the same construction as the head planes in CreateCulvertBody.
    // Example at skew 0, Dc 10, Sf 10, rs 2.3: (2.3, 10), (2.3, −10), (−2.3, −10), (−2.3, 10).
    wxs2_local = wxs_local + Dc * Math.Sin(deltaC) + rs / Math.Cos(deltaC);
    wxg = os + Dc * Math.Cos(deltaC);

    double wxs3 = wxs2_local - dwa * Math.Sin(deltaC);
    double wxs4 = wxg - dwa * Math.Cos(deltaC);
    double wzu  = wxs_local - Sf * Math.Sin(deltaC) - rs / Math.Cos(deltaC);
    double wxs3u = wxs4;
    double wys3  = wzu + dwa * Math.Sin(deltaC);
    double wx3   = wxg;

    Point3d bigPt   = new Point3d(wxs2_local, wxg, dsInvert);
    Point3d bigPt2  = new Point3d(wxs3,       wxs4, usInvert);
    Point3d bigPtu  = new Point3d(wzu,        wxs3u, usInvert);
    Point3d bigPt3  = new Point3d(wys3,       wx3, dsInvert);

    // Each corner gets a 100-unit line along its wall angle, long enough to reach the daylight
    // line. The lines are intersected after they are placed in the world.
    double lineLength = 100;
    Entity l1 = CulvertHelpers.LineAtAngle(bigPt, rwd, lineLength);
    Entity l2 = CulvertHelpers.LineAtAngle(bigPt3, lwd, lineLength);
    Entity l3 = CulvertHelpers.LineAtAngle(bigPtu, lwu, lineLength);
    Entity l4 = CulvertHelpers.LineAtAngle(bigPt2, rwu, lineLength);

    var lineObjs = new List<Entity> { l1, l2, l3, l4 };

    var cornerPts = new Point3dCollection
    {
        bigPt,
        bigPt2,
        bigPtu,
        bigPt3
    };
    Polyline3d outlineBoxPoly =
        new Polyline3d(Poly3dType.SimplePoly, cornerPts, true);
    lineObjs.Add(outlineBoxPoly);

    // The local reference direction is +Y, pointing from the origin toward the downstream side.
    Point3d culvOrigin = new Point3d(
        wxs_local, os, 0
    );
    Point3d culvPlus100X = new Point3d(
        culvOrigin.X, culvOrigin.Y + 100, 0
    );

    Vector3d culvRefDir = (culvPlus100X - culvOrigin).GetNormal();


    Vector3d tangetV = culvRefDir;

    CulvertHelpers.RotateVectorToMatchAnotherVector(tangetV, normal);

    // Lines and corners are turned from local +Y onto the normal about the origin, then moved so
    // the origin lands on the centerline crossing. This places them in world coordinates beside
    // the daylight lines.
    var tr1 = CulvertHelpers.RotateEntitiesToMatchVector(
        lineObjs,
        tangetV,         
        normal,
        new Point3d(0, 0, 0)
    );
    var lineObjsAgain = tr1.Item1;

    var outlineLines = CulvertHelpers.MoveMultiEntitiesByPoints(
        lineObjsAgain,
        new Point3d(0, 0, 0),
        primeIntLine
    );
    var tr2 = CulvertHelpers.RotatePointsToMatchVector(
        cornerPts,
        tangetV,   
        normal,
        new Point3d(0, 0, 0)
    );
    var rotCorners = tr2.Item1;

    var movedCorners = CulvertHelpers.MoveMultiPointsByPoints(
        rotCorners,
        new Point3d(0, 0, 0),
        primeIntLine
    );

    double faceOneAngleLen = 0;
    double faceTwoAngleLen = 0;
    double faceThreeAngleLen = 0;
    double faceFourAngleLen  = 0;


    // The downstream wall lines (0 and 1) are cut against the lower daylight line, and the
    // upstream ones (2 and 3) against the higher.
    Point3d intersect0 = CulvertHelpers.LinesIntersection(outlineLines[0], dlso, tr, ed);
    Point3d intersect1 = CulvertHelpers.LinesIntersection(outlineLines[1], dlso, tr, ed);

    Point3d intersect2 = CulvertHelpers.LinesIntersection(outlineLines[2], dlEn, tr, ed);
    Point3d intersect3 = CulvertHelpers.LinesIntersection(outlineLines[3], dlEn, tr, ed);

    faceOneAngleLen   = intersect0.DistanceTo(movedCorners[0]);
    faceFourAngleLen  = intersect1.DistanceTo(movedCorners[3]);
    faceThreeAngleLen = intersect2.DistanceTo(movedCorners[2]);
    faceTwoAngleLen   = intersect3.DistanceTo(movedCorners[1]);

    // All derived values are written back here; the remaining assignments restore the captured
    // inputs.
    culvert.Entities.CulvertCenterPoint = primeIntLine;
    culvert.Geometry.US_Length = Sf;
    culvert.Geometry.DS_Length = Dc;
    culvert.Geometry.Skew      = sko;
    culvert.Elevation.USIL     = usInvert;
    culvert.Elevation.DSIL     = dsInvert;
    culvert.Station = sz;
    culvert.Elevation.TotalDLSlope = sldl;
    culvert.Elevation.AngleDLSlope = andl;

    culvert.Wall.DSRightWallLength = faceOneAngleLen;
    culvert.Wall.DSLeftWallLength  = faceFourAngleLen;
    culvert.Wall.USLeftWallLength  = faceThreeAngleLen;
    culvert.Wall.USRightWallLength = faceTwoAngleLen;
    culvert.Wall.DSRightWallEndElev= intersect0.Z;
    culvert.Wall.DSLeftWallEndElev = intersect1.Z;
    culvert.Wall.USLeftWallEndElev = intersect2.Z;
    culvert.Wall.USRightWallEndElev= intersect3.Z;

    culvert.Wall.SkewedDSRightWallAngle = rwd;
    culvert.Wall.SkewedDSLeftWallAngle  = lwd;
    culvert.Wall.SkewedUSRightWallAngle = rwu;
    culvert.Wall.SkewedUSLeftWallAngle  = lwu;

    culvert.Geometry.Width       = wd;
    culvert.Geometry.Rise        = hg;
    culvert.Geometry.Cells       = noc;
    culvert.Geometry.Diameter    = dia;
    culvert.Geometry.TotalLength = dwa;
    culvert.Geometry.TotalWidth  = wcw;
    culvert.Geometry.SkewOut     = skewOut;
    culvert.Name = name;

    culvert.Elevation.DL_USIL = dlMx;
    culvert.Elevation.DL_DSIL = dlMn;
    culvert.Elevation.Cover_DS = wdll;
    culvert.Elevation.Cover_US = wuwW;
    culvert.Elevation.Cover_Av = tlxs;

    culvert.US_Connection = us_isCon;
    culvert.DS_Connection = ds_isCon;
    culvert.Type = p;
    culvert.PrepMode = PreparationMode.Automatic;
    culvert.Thickness.Tw_ext = tw_ext;
    culvert.Thickness.Tw_int = tw_int;
    culvert.Thickness.Ts_top = ts_slT;
    culvert.Thickness.Ts_bottom = ts_slB;
    culvert.Thickness.Ts_head = ts_flB;
    culvert.Thickness.H_head = hfsT;
    culvert.Thickness.KeyDepth = KeyDepth;
    culvert.Thickness.Ts_floor = ts_floor;
    culvert.Thickness.Tw_wall = tw_wall;
    culvert.Thickness.Ts_pipe = ts_sl;
    culvert.Thickness.Gap_ext = go;
    culvert.Continous = isCon;
    // The local-frame lines and corners are kept for the solids, and the world-placed lines for
    // reference. DummyVector becomes +Y, so the automatic rotation starts from local +Y.
    culvert.Entities.DummyLines = lineObjs;
    culvert.Entities.CulvertVector = culvertDir;
    culvert.Entities.NormalVector = normal;
    culvert.Entities.DummyVector = tangetV;
    culvert.Entities.CulvertExtent = cornerPts;
    culvert.Entities.MovedRotatedEntities = outlineLines;
}
#endregion

#region Create finalized culvert
/// <summary>
/// Runs the full automatic pipeline in its required order. Preparation sets the corners and
/// inverts, the body makes the regions and DummyBody, the faces need those, the wing-wall steps
/// need the faces and corners, and the rotation needs every part. The final IDs come from the moved
/// entities.
/// </summary>
public static void CreateAutomaticFinalizedCulvert(Culvert culvert, Transaction tr, Editor ed)
{
    culvert.PrepMode = PreparationMode.Automatic;

    // FinalCulvert is reset so entities from an earlier run are not carried into this one.
    if (culvert.Components.FinalCulvert == null)
        culvert.Components.FinalCulvert = new List<Entity>();
    else
        culvert.Components.FinalCulvert.Clear();

    PrepareGeometry(culvert, tr, ed, isManual: false);
    CreateCulvertBody(culvert);
    CreateFaces(culvert);
    CreateExitStructure(culvert);
    CreateEntranceStructure(culvert);
    RotateAndMoveCulvertAutomatic(culvert);
    culvert.Components.CulvertId = CulvertHelpers.GetObjectIdsFromEntities(culvert.Components.FinalCulvert);
}

/// <summary>
/// Same pipeline as the automatic method, with manual preparation and manual rotation.
/// </summary>
public static void CreateManualFinalizedCulvert(Culvert culvert, Transaction tr, Editor ed)
{
    culvert.PrepMode = PreparationMode.Manual;

    if (culvert.Components.FinalCulvert == null)
        culvert.Components.FinalCulvert = new List<Entity>();
    else
        culvert.Components.FinalCulvert.Clear();

    PrepareGeometry(culvert, tr, ed, isManual: true);
    CreateCulvertBody(culvert);
    CreateFaces(culvert);
    CreateExitStructure(culvert);
    CreateEntranceStructure(culvert);
    RotateAndMoveCulvertManual(culvert);
    culvert.Components.CulvertId = CulvertHelpers.GetObjectIdsFromEntities(culvert.Components.FinalCulvert);
}

#endregion
/// <summary>
/// Makes a closed seven-point polyline arrow pointing toward local +Y, centred on X 0 with its tail
/// starting at gap − arrowSize/2. With the defaults, the shaft is 0.45 wide and 1.5 long, the head
/// is 0.9 wide and 1.5 long, and the arrow spans gap − 0.75 to gap + 2.25. It is then turned from
/// +Y onto DummyVector.
/// </summary>
public static Entity CreateFlowArrowLocal(Culvert culvert, double arrowSize = 1.5, double globalThickness = 0.15, double gap = 0.0)
{
    double length = arrowSize;
    double width = arrowSize * 0.6;
    double headLength = arrowSize;
    double lineWidth = arrowSize * 0.3;

    double x1 = 0;
    double y1 = gap - headLength / 2;

    double xHalfW = width / 2;
    double xHalfLW = lineWidth / 2;

    // Points go from the tail corners up the shaft, out to the head's right corner, to the tip, to
    // the head's left corner and back to the shaft.
    Point2d p1 = new Point2d(x1 - xHalfLW, y1);
    Point2d p2 = new Point2d(x1 + xHalfLW, y1);
    Point2d p3 = new Point2d(x1 + xHalfLW, y1 + headLength);
    Point2d p4 = new Point2d(x1 + xHalfW,  y1 + headLength);
    Point2d p5 = new Point2d(x1, y1 + headLength + length);
    Point2d p6 = new Point2d(x1 - xHalfW, y1 + headLength);
    Point2d p7 = new Point2d(x1 - xHalfLW, y1 + headLength);

    Polyline outlineArrow = new Polyline();
    outlineArrow.SetDatabaseDefaults();
    outlineArrow.Elevation = 0;
    outlineArrow.Normal = Vector3d.ZAxis;

    outlineArrow.AddVertexAt(0, p1, 0, globalThickness, globalThickness);
    outlineArrow.AddVertexAt(1, p2, 0, globalThickness, globalThickness);
    outlineArrow.AddVertexAt(2, p3, 0, globalThickness, globalThickness);
    outlineArrow.AddVertexAt(3, p4, 0, globalThickness, globalThickness);
    outlineArrow.AddVertexAt(4, p5, 0, globalThickness, globalThickness);
    outlineArrow.AddVertexAt(5, p6, 0, globalThickness, globalThickness);
    outlineArrow.AddVertexAt(6, p7, 0, globalThickness, globalThickness);
    outlineArrow.Closed = true;

    // The arrow is drawn in ACI colour 3 with a constant width of globalThickness.
    outlineArrow.Color = Color.FromColorIndex(ColorMethod.ByAci, 3);

    outlineArrow.ConstantWidth = globalThickness;

    var res = 
        CulvertHelpers.RotateEntitiesToMatchVector([outlineArrow], Vector3d.YAxis, culvert.Entities.DummyVector, new Point3d(0, 0, 0));
    List<Entity> returnListOne = res.Item1;

    return returnListOne[0];
}

#region Extra functions
    /// <summary>
    /// Angles within 0.0001 of 0 become 0.0001, and those within 0.0001 of 90 become 89.9999. Every
    /// other value passes through unchanged, including negatives such as −120.
    /// </summary>
    internal static double ClampSkewAngle(double sk)
    {
        if (System.Math.Abs(sk) < 0.0001)
        {
            if (sk < 1.0)
                return 0.0001;
            else
                return 89.9999;
        }
        else if (System.Math.Abs(sk - 90.0) < 0.0001)
        {
            return 89.9999;
        }
        return sk;
    }
#endregion
}
}
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
