/*
 * Simulates secondary motion for hair, skirt, sleeve and ribbon bones of a parent-first skeleton,
 * then turns skirt and sleeve cloth so it stays clear of the leg shapes and hand guards. The
 * constructor sorts bones by name prefix and builds one spring joint per eligible bone.
 * ConfigureCloth picks probe vertices for each cloth root from the mesh, and Step runs every
 * frame. Step rebuilds the bind pose into basePoses, moves each joint's tail and swing while
 * writing Poses in parent-first order, and then ProtectSkirt and ProtectSleeves turn whole cloth
 * panels about their root. Panel opening and contact, filtered motion and jump lift carry over
 * between frames and are cleared on reset.
 */
#nullable enable
#pragma warning disable CS8632
using System;
using System.Collections.Generic;
using System.Numerics;
namespace LocalSuteraSwap;
internal sealed class SpringMotion
{
    /// <summary>
    /// One skeleton node as given to the constructor. Parent must be a smaller index, or negative
    /// for a root. A Human value in 0..60 registers the node in the humans slot table, which the
    /// body-distance helpers read.
    /// </summary>
    internal struct Definition
    {
        public string Name;
        public int Parent;
        public int Human;
        /// <summary>
        /// Both values are relative to the parent and are composed in parent-first order by
        /// ComposeBase and Step.
        /// </summary>
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
    }
    /// <summary>
    /// A composed node transform. SkinMatrix holds only rotation and translation, as built by
    /// MakePose, and Skin multiplies local vertex offsets by it.
    /// </summary>
    internal struct Pose
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public Matrix4x4 SkinMatrix;
    }
    // Influence order on each vertex: B0-3. Local coordinates are in the skeleton base bind space.
    internal struct SkinVertex
    {
        /// <summary>
        /// B0..B3 pair with L0..L3 and with Weights.X..W. An influence whose weight is not positive
        /// is skipped entirely, so Skin never reads its bone index.
        /// </summary>
        public int B0,B1,B2,B3;
        /// <summary>
        /// ConfigureCloth ignores vertices whose Root is negative or not active.
        /// </summary>
        public int Root;
        public Vector3 L0,L1,L2,L3;
        public Vector4 Weights;
    }
    /// <summary>
    /// Per-bone spring state, created only for retained, non-human bones in a named group that have
    /// a usable tip.
    /// </summary>
    private sealed class Joint
    {
        public int Node;
        public int Group;
        /// <summary>
        /// Tip is the rest tail offset in the bone's own frame, at most .2 long. Tail and Velocity
        /// are the simulated tail position and its velocity, in the same space as Poses.
        /// </summary>
        public Vector3 Tip;
        public Vector3 Tail;
        public Vector3 Velocity;
        public float Stiffness;
        public float Damping;
        /// <summary>
        /// CosLimit and SinLimit give the cone half-angle that Limit allows around the rest
        /// direction. Twice that angle also caps Swing.
        /// </summary>
        public float CosLimit;
        public float SinLimit;
        /// <summary>
        /// Phase offsets the sinusoidal drive, and every bone in one same-group chain shares it.
        /// </summary>
        public float Phase;
        public Vector3 AngularVelocity;
        /// <summary>
        /// Swing is the rotation actually applied on top of the bone's rotation. It follows the
        /// simulated tail direction through AngularVelocity instead of jumping to it.
        /// </summary>
        public Quaternion Swing=Quaternion.Identity;
    }
    /// <summary>
    /// A cloth root and every node under it. The protection passes rotate the root and carry
    /// Descendants along rigidly.
    /// </summary>
    private sealed class Panel
    {
        public int Root;
        public int[] Descendants=null!;
        public SkinVertex[] Probes=null!;
        /// <summary>
        /// CuffAllowance[i] and HandAllowance[i] hold the bind-pose hand-guard depth of Probes[i]
        /// and HandProbes[i]. Overlap that already exists at rest is therefore not counted as
        /// penetration.
        /// </summary>
        public float[] CuffAllowance=null!;
        public SkinVertex[] HandProbes=null!;
        public float[] HandAllowance=null!;
        public Vector3 AxisLocal;
        /// <summary>
        /// Opening is the skirt's stored contact angle in radians about AxisLocal, kept so that
        /// opening plus jumpLift stays within MaxContactOpening. ReleaseTime counts the seconds of
        /// clearance before the opening relaxes.
        /// </summary>
        public float Opening;
        public float ReleaseTime;
        /// <summary>
        /// Contact is the sleeve's stored correction rotation, expressed in the frame of the root's
        /// parent. Identity means no correction.
        /// </summary>
        public Quaternion Contact=Quaternion.Identity;
        public int Group;
    }
    /// <summary>
    /// Radius of the upper leg segments, used by LegPush and BodyGap.
    /// </summary>
    private const float ClothClearance=.09f;
    /// <summary>
    /// Upper bound in radians on a skirt panel's opening plus jump lift; 1.45 rad is about 83
    /// degrees.
    /// </summary>
    private const float MaxContactOpening=1.45f;
    /// <summary>
    /// Number of valid entries in handGuards. Every ComposeBase rebuilds it from zero.
    /// </summary>
    private int handGuardCount;
    private readonly Definition[] definition;
    private readonly bool[] active;
    private readonly bool[] mapped;
    /// <summary>
    /// A node flagged in mapped takes mappedRotations as its absolute rotation instead of parent
    /// rotation times LocalRotation, in both ComposeBase and Step. Once SetMappedRotation sets the
    /// flag, nothing here clears it.
    /// </summary>
    private readonly Quaternion[] mappedRotations;
    /// <summary>
    /// jointByNode is indexed by node and is null where the node is not simulated. joints holds the
    /// same objects in node order.
    /// </summary>
    private readonly Joint[] jointByNode;
    private readonly Joint[] joints;
    /// <summary>
    /// For each node in a skirt or sleeve chain, this holds the index of the topmost connected node
    /// of that group; every other node holds -1.
    /// </summary>
    private readonly int[] skirtRoot,sleeveRoot;
    /// <summary>
    /// basePoses is the unsimulated pose, rebuilt at the start of ConfigureCloth and Step. All body
    /// distances and hand guards are measured on it.
    /// </summary>
    private readonly Pose[] basePoses;
    /// <summary>
    /// Simulated output pose per node, written by Step and then turned further by the cloth
    /// protection passes.
    /// </summary>
    internal readonly Pose[] Poses;
    /// <summary>
    /// Node index of each joint, in the same order as joints.
    /// </summary>
    internal readonly int[] DynamicNodes;
    internal readonly int HairCount,SkirtCount,SleeveCount,RibbonCount;
    internal int ProbeCount{get;private set;}
    internal int HandProbeCount{get;private set;}
    internal float MaxClothPenetration{get;private set;}
    internal float LastUncorrectedPenetration{get;private set;}
    internal float MaxSleevePenetration{get;private set;}
    internal int Count=>joints.Length;
    /// <summary>
    /// Largest Opening among skirt panels, not counting jump lift.
    /// </summary>
    internal float MaximumSkirtOpening
    {
        get
        {
            float opening=0;
            foreach(Panel panel in panels)if(panel.Group==2)opening=MathF.Max(opening,panel.Opening);
            return opening;
        }
    }
    internal Vector3 MotionVelocity{get;private set;}
    internal Vector3 PeakMotionVelocity{get;private set;}
    internal float PeakJumpLift{get;private set;}
    internal float JumpLift=>jumpLift;
    private bool initialized;
    private Vector3 previousPosition;
    private Vector3 previousMotionPosition;
    private Quaternion previousRotation;
    private float previousScale;
    /// <summary>
    /// Maps a Definition.Human slot to its node, or -1 when no node claims the slot. A later node
    /// with the same slot overwrites an earlier one.
    /// </summary>
    private readonly int[] humans=new int[61];
    /// <summary>
    /// Smoothed root or actor velocity and acceleration in scale units. Both are zeroed on every
    /// reset, disabled or zero-strength step.
    /// </summary>
    private Vector3 filteredWorldVelocity;
    private Vector3 filteredWorldAcceleration;
    /// <summary>
    /// jumpLift is an extra skirt opening in radians, driven by vertical motion and kept within
    /// 0...52.
    /// </summary>
    private float jumpLift,jumpLiftVelocity;
    /// <summary>
    /// Capsules built from the arm slot segments. AddHand fills at most four, two per side.
    /// </summary>
    private readonly HandGuard[] handGuards=new HandGuard[4];
    private Panel[] panels=Array.Empty<Panel>();
    internal bool CollectDiagnostics;
    internal bool SleeveProtection=true;
    /// <summary>
    /// Sorts a node by name prefix: 1 for the hair-like prefixes, 2 for skirt in any case, 3 for
    /// Sode, 4 for Ribbon and 0 otherwise. The hair test runs first, so for example SkirtFront
    /// gives 2 and Sode_L gives 3.
    /// </summary>
    private static int Group(string name)
    {
        if(name.StartsWith("hair",StringComparison.OrdinalIgnoreCase)||name.StartsWith("FrontHair",StringComparison.Ordinal)||name.StartsWith("SideHair",StringComparison.Ordinal)||
            name.StartsWith("TwinTail",StringComparison.Ordinal)||name.StartsWith("Antenna",StringComparison.Ordinal)||name.StartsWith("Flower",StringComparison.Ordinal))return 1;
        if(name.StartsWith("skirt",StringComparison.OrdinalIgnoreCase))return 2;
        if(name.StartsWith("Sode",StringComparison.Ordinal))return 3;
        if(name.StartsWith("Ribbon",StringComparison.Ordinal))return 4;
        return 0;
    }
    /// <summary>
    /// Walks the nodes in index order, which works only because each Parent is smaller than its own
    /// node. The check below throws otherwise.
    /// </summary>
    internal SpringMotion(Definition[] source,bool[] retained)
    {
        definition=source;active=retained;
        int count=source.Length;Poses=new Pose[count];basePoses=new Pose[count];
        mapped=new bool[count];mappedRotations=new Quaternion[count];jointByNode=new Joint[count];
        skirtRoot=new int[count];Array.Fill(skirtRoot,-1);sleeveRoot=new int[count];Array.Fill(sleeveRoot,-1);
        for(int index=0;index<humans.Length;index++)humans[index]=-1;
        List<Joint> result=new();
        for(int node=0;node<count;node++)
        {
            Definition info=source[node];
            if(info.Parent>=node)throw new ArgumentException("Spring skeleton is not parent-first");
            if(info.Human>=0&&info.Human<humans.Length)humans[info.Human]=node;
            int group=Group(info.Name);
            // A skirt node whose parent is already in a skirt chain takes that chain's root, and
            // any other skirt node starts a new chain. For example, skirt node 5 under a non-skirt
            // node 2, with skirt node 6 under 5, gives skirtRoot 5 for both.
            if(group==2)skirtRoot[node]=info.Parent>=0&&skirtRoot[info.Parent]>=0?skirtRoot[info.Parent]:node;
            if(group==3)sleeveRoot[node]=info.Parent>=0&&sleeveRoot[info.Parent]>=0?sleeveRoot[info.Parent]:node;
            // Human-mapped, inactive and ungrouped nodes still enter the root tables above but get
            // no joint.
            if(!retained[node]||info.Human>=0||group==0)continue;
            Vector3 tip=Vector3.Zero;
            // The tip is the offset to the first retained child in the same group. A leaf instead
            // extends its own bone, by turning its offset from the parent into its own frame.
            for(int child=node+1;child<count;child++)if(retained[child]&&source[child].Parent==node&&Group(source[child].Name)==group){tip=source[child].LocalPosition;break;}
            if(tip.LengthSquared()< 1e-4f&& info.Parent>=0)tip=Vector3.Transform(info.LocalPosition,Quaternion.Inverse(info.LocalRotation));
            // A node with neither a usable child nor a parent offset is skipped, because its rest
            // direction would be undefined.
            if(tip.LengthSquared()<1e-4f)continue;
            // Long bones are shortened so the tail moves on a radius of at most .2. A tip of
            // length .5 becomes the same direction at length .2.
            if(tip.Length()>.2f)tip=Vector3.Normalize(tip)*.2f;
            bool frontHair=info.Name.StartsWith("FrontHair",StringComparison.Ordinal);
            // Sets the cone limit in degrees, the spring stiffness and the damping per group, and
            // FrontHair overrides all three with 6, 90 and 24. For a skirt, 14 degrees gives a
            // CosLimit of about .970.
            float limit=frontHair?6:group switch{3=>22,2=>14,1=>26,_=>16},
                stiffness=frontHair?90:group switch{3=>50,2=>56,1=>38,_=>45},
                damping=frontHair?24:group switch{1=>18,2=>25,_=>21};
            // Climbs while the parent is in the same group, so every joint in one chain gets the
            // same Phase and the chain sways together.
            int chainStart=node;while(source[chainStart].Parent>=0&&Group(source[source[chainStart].Parent].Name)==group)chainStart=source[chainStart].Parent;
            Joint joint=new(){Node=node,Group=group,Tip=tip,Phase=chainStart*.37f,Stiffness=stiffness,Damping=damping,CosLimit=MathF.Cos(limit*MathF.PI/180),SinLimit=MathF.Sin(limit*MathF.PI/180)};
            jointByNode[node]=joint;result.Add(joint);
            switch(group){case 1:HairCount++;break;case 2:SkirtCount++;break;case 3:SleeveCount++;break;default:RibbonCount++;break;}
        }
        joints=result.ToArray();DynamicNodes=new int[joints.Length];
        for(int index=0;index<joints.Length;index++)DynamicNodes[index]=joints[index].Node;
    }
    internal bool IsDynamic(int node)=>jointByNode[node]!=null;
    internal int SkirtRoot(int node)=>node<0||node>=skirtRoot.Length?-1:skirtRoot[node];
    /// <summary>
    /// Returns the skirt root when the node is in a skirt chain, otherwise the sleeve root. Nodes
    /// out of range give -1.
    /// </summary>
    internal int ClothRoot(int node)=>SkirtRoot(node)>=0?skirtRoot[node]:node<0||node>=sleeveRoot.Length?-1:sleeveRoot[node];
    internal bool IsSleeveRoot(int node)=>sleeveRoot[node]==node;
    /// <summary>
    /// Builds one Panel for each active cloth root from the mesh vertices. ComposeBase runs first
    /// because the bind pose, slot distances and hand guards it measures all come from basePoses.
    /// Probes, descendants and allowances are computed once here and reused by every Step. Calling
    /// it again replaces all panels and counts.
    /// </summary>
    internal void ConfigureCloth(SkinVertex[] vertices)
    {
        HandProbeCount=ProbeCount=0;
        ComposeBase();
        Dictionary<(int,int,int,int),SkinVertex> unique=new();
        foreach(SkinVertex vertex in vertices)
        {
            int root=vertex.Root;
            if(root<0||!active[root])continue;
            Vector3 point=Skin(vertex,basePoses);bool arm=Group(definition[root].Name)==3;
            // Sleeve vertices within .065 of an arm segment go on a grid of 96 cells per unit and
            // all others on 32 per unit, so fewer vertices merge near the arms.
            int quantization=arm&&ArmDistance(point)<.065f?96:32;
            (int,int,int,int) key=(root,(int)MathF.Floor(point.X*quantization),(int)MathF.Floor(point.Y*quantization),(int)MathF.Floor(point.Z*quantization));
            // Only one vertex survives in each root and grid cell: the one nearest an arm segment
            // for sleeve roots, or nearest a leg segment otherwise.
            if(!unique.TryGetValue(key,out SkinVertex current)||(arm?ArmDistance(point)<ArmDistance(Skin(current,basePoses)):LegDistance(point)<LegDistance(Skin(current,basePoses))))unique[key]=vertex;
        }
        List<Panel> built=new();
        Vector3 axis=default;
        for(int root=0;root<definition.Length;root++)
        {
            // Only a node with ClothRoot(root)==root, meaning the start of its own skirt or sleeve
            // chain, gets a panel.
            if(ClothRoot(root)!=root||!active[root])continue;
            List<SkinVertex> probes=new();
            foreach(SkinVertex vertex in unique.Values)if(vertex.Root==root)probes.Add(vertex);
            // Probes are ordered by distance to the leg segments, nearest first.
            probes.Sort((first,second)=>LegDistance(Skin(first,basePoses)).CompareTo(LegDistance(Skin(second,basePoses))));
            int cap=Group(definition[root].Name)==3?192:96;
            // Above the cap, a skirt keeps its 96 probes nearest the legs. A sleeve keeps the 64
            // nearest the legs plus the 128 of the rest nearest the arm segments, 192 in all.
            if(probes.Count>cap)
            {
                if(Group(definition[root].Name)==3)
                {
                    List<SkinVertex> cuffs=probes.GetRange(0,64);probes.RemoveRange(0,64);
                    probes.Sort((first,second)=>ArmDistance(Skin(first,basePoses)).CompareTo(ArmDistance(Skin(second,basePoses))));
                    cuffs.AddRange(probes.GetRange(0,cap-64));probes=cuffs;
                }
                else probes.RemoveRange(cap,probes.Count-cap);
            }
            List<int> descendants=new();
            // Descendants are searched only after the root, which the parent-first order makes
            // enough.
            for(int child=root+1;child<definition.Length;child++)if(ClothRoot(child)==root)descendants.Add(child);
            // The turn axis is horizontal and perpendicular to the root's offset from its parent.
            // An offset along +X gives +Z, and a zero horizontal offset falls back to -X.
            axis=new(definition[root].LocalPosition.X,0,definition[root].LocalPosition.Z);
            if(axis.LengthSquared()<1e-8f)axis=Vector3.UnitZ;
            axis=Vector3.Normalize(Vector3.Cross(-Vector3.UnitY,axis));
            float[] cuffAllowance=new float[probes.Count];
            // Allowances are measured on basePoses with the hand guards that ComposeBase has just
            // rebuilt.
            if(Group(definition[root].Name)==3)for(int index=0;index<probes.Count;index++)cuffAllowance[index]=HandPush(Skin(probes[index],basePoses)).Length();
            List<SkinVertex> handProbes=new();
            if(Group(definition[root].Name)==3)
            {
                // Hand probes come from all mesh vertices, not from the reduced set. They are
                // bucketed by a 1/40 grid cell, their four bone indices and their first three
                // weights.
                Dictionary<(int,int,int,int,int,int,int,int),(SkinVertex First,SkinVertex Last,float FirstDepth,float LastDepth)> bySurface=new();
                for(int i=0;i<vertices.Length;i++)
                {
                    SkinVertex v=vertices[i];
                    if((v.Weights.X>0&&sleeveRoot[v.B0]==root)||(v.Weights.Y>0&&sleeveRoot[v.B1]==root)||(v.Weights.Z>0&&sleeveRoot[v.B2]==root)||(v.Weights.W>0&&sleeveRoot[v.B3]==root))
                    {
                        Vector3 point=Skin(v,basePoses);float depth=ArmDistance(point);
                        // Each of the first three weights is cut to eighths and packed four bits
                        // apart, so weights .5, .5, 0 pack as 4|4<<4 = 68. The fourth weight is
                        // not part of the key.
                        int weights=(int)(v.Weights.X*8)|((int)(v.Weights.Y*8)<<4)|((int)(v.Weights.Z*8)<<8);
                        (int,int,int,int,int,int,int,int) key=((int)MathF.Floor(point.X*40),(int)MathF.Floor(point.Y*40),
                            (int)MathF.Floor(point.Z*40),v.B0,v.B1,v.B2,v.B3,weights);
                        // For each bucket, the vertices nearest to and farthest from the arm
                        // segments are tracked.
                        if(!bySurface.TryGetValue(key,out (SkinVertex First,SkinVertex Last,float FirstDepth,float LastDepth) pocket))
                            bySurface[key]=(v,v,depth,depth);
                        else
                        {
                            if(depth<pocket.FirstDepth){pocket.First=v;pocket.FirstDepth=depth;}
                            if(depth>pocket.LastDepth){pocket.Last=v;pocket.LastDepth=depth;}
                            bySurface[key]=pocket;
                        }
                    }
                }
                foreach((SkinVertex First,SkinVertex Last,float FirstDepth,float LastDepth) pocket in bySurface.Values)
                {
                    handProbes.Add(pocket.First);
                    // The farthest vertex is added too only when it lies more than .001 beyond the
                    // nearest, which gives one or two hand probes per bucket.
                    if(pocket.LastDepth-pocket.FirstDepth>.001f)handProbes.Add(pocket.Last);
                }
            }
            float[] allowance=new float[handProbes.Count];
            for(int index=0;index<handProbes.Count;index++)allowance[index]=HandPush(Skin(handProbes[index],basePoses)).Length();
            // A root with no body probes gets no panel, yet any hand probes it found still add to
            // HandProbeCount.
            if(probes.Count>0)built.Add(new Panel{Root=root,Group=Group(definition[root].Name),Descendants=descendants.ToArray(),Probes=probes.ToArray(),CuffAllowance=cuffAllowance,HandProbes=handProbes.ToArray(),HandAllowance=allowance,AxisLocal=axis});
            ProbeCount+=probes.Count;HandProbeCount+=handProbes.Count;
        }
        panels=built.ToArray();
    }
    /// <summary>
    /// Linear blend skinning. Each positive weight transforms its local offset by that bone's
    /// SkinMatrix and adds the result scaled by the weight. Weights are used as given.
    /// </summary>
    private static Vector3 Skin(SkinVertex vertex,Pose[] poses)
    {
        Vector3 result=Vector3.Zero;
        if(vertex.Weights.X>0)result+=Vector3.Transform(vertex.L0,poses[vertex.B0].SkinMatrix)*vertex.Weights.X;
        if(vertex.Weights.Y>0)result+=Vector3.Transform(vertex.L1,poses[vertex.B1].SkinMatrix)*vertex.Weights.Y;
        if(vertex.Weights.Z>0)result+=Vector3.Transform(vertex.L2,poses[vertex.B2].SkinMatrix)*vertex.Weights.Z;
        if(vertex.Weights.W>0)result+=Vector3.Transform(vertex.L3,poses[vertex.B3].SkinMatrix)*vertex.Weights.W;
        return result;
    }
    /// <summary>
    /// Shortest distance from p to the segments between slots 1 and 3 and between slots 2 and 4 on
    /// basePoses. Returns 10 when neither pair is mapped.
    /// </summary>
    private float LegDistance(Vector3 p)
    {
        float distance=10;
        if(humans[1]>=0&&humans[3]>=0)distance=MathF.Min(distance,Vector3.Distance(p,Nearest(p,basePoses[humans[1]].Position,basePoses[humans[3]].Position)));
        if(humans[2]>=0&&humans[4]>=0)distance=MathF.Min(distance,Vector3.Distance(p,Nearest(p,basePoses[humans[2]].Position,basePoses[humans[4]].Position)));
        return distance;
    }
    /// <summary>
    /// Works like LegDistance over up to four segments: slots 15 to 17 to 32, and 16 to 18 to 47.
    /// </summary>
    private float ArmDistance(Vector3 p)
    {
        float distance=10;
        for(int side=0;side<2;side++)
        {
            int parent=humans[15+side],child=humans[17+side],grandchild=humans[side==0?32:47];
            if(parent>=0&&child>=0)distance=MathF.Min(distance,Vector3.Distance(p,Nearest(p,basePoses[parent].Position,basePoses[child].Position)));
            if(child>=0&&grandchild>=0)distance=MathF.Min(distance,Vector3.Distance(p,Nearest(p,basePoses[child].Position,basePoses[grandchild].Position)));
        }
        return distance;
    }
    /// <summary>
    /// Signed clearance from the leg shapes, negative when inside. Upper segments are capsules of
    /// radius ClothClearance and lower ones use the tapered LowerLegGap, so a point .05 from an
    /// upper segment gives -.04.
    /// </summary>
    private float BodyGap(Vector3 p)
    {
        float distance=10;
        for(int side=0;side<2;side++)
        {
            int thigh=humans[1+side],shin=humans[3+side],foot=humans[5+side];
            if(thigh>=0&&shin>=0)distance=MathF.Min(distance,Vector3.Distance(p,Nearest(p,basePoses[thigh].Position,basePoses[shin].Position))-ClothClearance);
            if(shin>=0&&foot>=0)distance=MathF.Min(distance,LowerLegGap(p,basePoses[shin].Position,basePoses[foot].Position));
        }
        return distance;
    }
    /// <summary>
    /// The rotation is absolute and replaces the composed one for that node in every later
    /// ComposeBase and Step.
    /// </summary>
    internal void SetMappedRotation(int node,Quaternion rotation){mapped[node]=true;mappedRotations[node]=rotation;}
    /// <summary>
    /// Makes the next Step act as a reset: tails snap to rest, and filtered motion and panel state
    /// are cleared.
    /// </summary>
    internal void Reset()=>initialized=false;
    private static Pose MakePose(Vector3 position,Quaternion rotation)
    {
        Matrix4x4 matrix=Matrix4x4.CreateFromQuaternion(rotation);
        matrix.Translation=position;
        return new(){Position=position,Rotation=rotation,SkinMatrix=matrix};
    }
    internal void ClearMotionPeaks(){PeakMotionVelocity=Vector3.Zero;PeakJumpLift=0;}
    /// <summary>
    /// Forward kinematics of the definition into basePoses, in index order so a parent is always
    /// composed first. It then rebuilds the hand guards from those poses. AddHand skips a segment
    /// unless both ends are mapped, so between zero and four guards result.
    /// </summary>
    private void ComposeBase()
    {
        for(int index=0;index<definition.Length;index++)
        {
            Definition info=definition[index];
            Pose parent=info.Parent<0?new(){Rotation=Quaternion.Identity}:basePoses[info.Parent];
            basePoses[index]=MakePose(parent.Position+Vector3.Transform(info.LocalPosition,parent.Rotation),mapped[index]?mappedRotations[index]:Quaternion.Normalize(parent.Rotation*info.LocalRotation));
        }
        handGuardCount=0;
        for(int side=0;side<2;side++)
        {
            AddHand(humans[15+side],humans[17+side],.038f);
            AddHand(humans[17+side],humans[side==0?32:47],.042f);
        }
    }
    /// <summary>
    /// Advances one frame, and the order of its stages matters. It rebuilds basePoses and hand
    /// guards, then advances the motion filters and jump lift. Next it composes each node from its
    /// parent already written to Poses, simulating joints and applying swing. Only after that do
    /// skirt and sleeve protection turn whole panels. This frame's root state is stored at the end
    /// for the next reset test.
    /// </summary>
    internal void Step(float deltaTime,float time,Vector3 rootPosition,Quaternion rootRotation,float scale,bool enabled,float strength,Vector3? actorPosition=null)
    {
        ComposeBase();scale=MathF.Max(MathF.Abs(scale),.0001f);
        Vector3 worldVelocityTarget=actorPosition??rootPosition;
        // A reset happens on the first frame, on a zero, negative or over .1 s step, on a scale
        // change above 1 percent, or when root or actor moves more than twice the scale in one
        // frame. At scale 1, a jump of 2.5 units resets.
        bool reset=!initialized||deltaTime<=0||deltaTime>.1f||MathF.Abs(scale/MathF.Max(previousScale,.0001f)-1)>.01f||Vector3.DistanceSquared(rootPosition,previousPosition)>scale*scale*4f||Vector3.DistanceSquared(worldVelocityTarget,previousMotionPosition)> scale*scale*4f;
        // Plugin movement does not teleport the native character. Reapply the per-frame
        // rigid transform so physical motion relative to the root sets the simulated wind,
        // while per-frame scale remains the retarget proportion change.
        Quaternion deltaRotation=Quaternion.Inverse(rootRotation)*previousRotation;
        // Tails kept from the last frame are moved into this frame's root space. The root's own
        // travel appears as the opposite offset, divided by scale and unrotated, so the tails lag
        // behind real motion.
        Vector3 deltaTranslation=Vector3.Transform((previousPosition-rootPosition)/scale,Quaternion.Inverse(rootRotation));
        strength=Math.Clamp(strength,0,1.5f);
        // Simulation runs in substeps of at most 1/90 s on a clamped frame time. A .033 s frame
        // gives 3 substeps of .011 s, and .05 s gives 5 of .01 s.
        float motionDt=Math.Clamp(deltaTime,.001f,.05f);
        int motionSteps=(int)MathF.Ceiling(motionDt/(1/90f));
        float motionSubDt=motionDt/motionSteps;
        if(reset||!enabled||strength==0)
        {
            filteredWorldVelocity=filteredWorldAcceleration=Vector3.Zero;
            jumpLift=jumpLiftVelocity=0;
        }
        else
        {
            Vector3 oldVelocity=filteredWorldVelocity;
            // Raw velocity is in scale units per second and capped at length 8. The exponential
            // blend with rate 10 takes in about 18 percent of the new value at .02 s.
            Vector3 rawVelocity=(worldVelocityTarget-previousMotionPosition)/(scale*deltaTime);
            if(rawVelocity.Length()>8f)rawVelocity=Vector3.Normalize(rawVelocity)*8f;
            filteredWorldVelocity=Vector3.Lerp(oldVelocity,rawVelocity,1-MathF.Exp(-10f*motionDt));
            Vector3 rawAcceleration=(filteredWorldVelocity-oldVelocity)/motionDt;
            if(rawAcceleration.Length()>20f)rawAcceleration=Vector3.Normalize(rawAcceleration)*20f;
            filteredWorldAcceleration=Vector3.Lerp(filteredWorldAcceleration,rawAcceleration,1-MathF.Exp(-8f*motionDt));
        }
        // Convert actual actor/plugin motion into character-local acceleration. The
        // character acceleration pulse makes the lift bounce with the hop.
        MotionVelocity=Vector3.Transform(filteredWorldVelocity,Quaternion.Inverse(rootRotation));
        PeakMotionVelocity=Vector3.Max(PeakMotionVelocity,Vector3.Abs(MotionVelocity));
        Vector3 impactLocal=Vector3.Transform(filteredWorldAcceleration,Quaternion.Inverse(rootRotation));
        // The lift target grows with vertical speed and vertical acceleration. A vertical speed of
        // 2 at strength 1 with no acceleration asks for .3, and the target is capped at .52.
        float jumpTarget=Math.Clamp((MathF.Abs(MotionVelocity.Y)*.15f+MathF.Abs(impactLocal.Y)*.018f)*strength,0,.52f);
        for(int i=0;i<motionSteps;i++)
        {
            // A semi-implicit damped spring, with stiffness 90 and damping 18, pulls jumpLift
            // toward the target each substep. The lift is clamped to 0...52 after each substep.
            jumpLiftVelocity=(jumpLiftVelocity+(jumpTarget-jumpLift)*90*motionSubDt)/(1+18*motionSubDt+90*motionSubDt*motionSubDt);
            jumpLift=Math.Clamp(jumpLift+jumpLiftVelocity*motionSubDt,0,.52f);
        }
        PeakJumpLift=MathF.Max(PeakJumpLift,jumpLift);
        Vector3 windHorizontal=default,impactHorizontal=default;
        for(int node=0;node<definition.Length;node++)
        {
            // Parent poses come from Poses already written earlier in this loop, so a joint's
            // simulated swing carries into all of its children.
            Definition info=definition[node];Pose parent=info.Parent<0?new(){Rotation=Quaternion.Identity}:Poses[info.Parent];
            Vector3 origin=parent.Position+Vector3.Transform(info.LocalPosition,parent.Rotation);
            Quaternion rotation=mapped[node]?mappedRotations[node]:Quaternion.Normalize(parent.Rotation*info.LocalRotation);
            if(jointByNode[node] is Joint joint)
            {
                // rest is the tip offset in the current space, and length is the distance at which
                // Limit keeps the tail.
                Vector3 rest=Vector3.Transform(joint.Tip,rotation);Vector3 restTip=origin+rest;float length=rest.Length();
                if(reset||!enabled||strength==0)
                {
                    // On reset, or when disabled, the tail snaps to rest with zero velocity, so
                    // nothing jumps on the next active frame.
                    joint.Tail=restTip;joint.Velocity=Vector3.Zero;
                }
                else
                {
                    joint.Tail=Vector3.Transform(joint.Tail,deltaRotation)+deltaTranslation;
                    joint.Velocity=Vector3.Transform(joint.Velocity,deltaRotation);
                    float force=joint.Group==1?1f:.52f;
                    // The drive is a slow sway force with a slight downward pull. Hair gets the
                    // full sway and the other groups .52 of it, all scaled by strength.
                    Vector3 drive=new Vector3(MathF.Sin(time*.7f+joint.Phase)*force,-.08f,MathF.Cos(time*.5f+joint.Phase)*force*.6f)*strength;
                    for(int subStep=0;subStep<motionSteps;subStep++)
                    {
                        // Implicit spring integration: velocity is divided by 1 + damping*h +
                        // stiffness*h^2 rather than having the force added explicitly, which keeps
                        // each substep stable.
                        joint.Velocity=(joint.Velocity+((restTip-joint.Tail)*joint.Stiffness+drive)*motionSubDt)/(1+joint.Damping*motionSubDt+joint.Stiffness*motionSubDt*motionSubDt);
                        joint.Tail+=joint.Velocity*motionSubDt;
                        Vector3 beforeBody=joint.Tail;
                        // Body avoidance comes first and the cone limit second, so the final tail
                        // always lies in the cone even when the capsule push moved it out.
                        joint.Tail=AvoidBody(joint.Tail,joint.Group);
                        joint.Tail=Limit(origin,rest,joint.Tail,length,joint.CosLimit,joint.SinLimit);
                        Vector3 direction=Vector3.Normalize(joint.Tail-origin);
                        // Removes the velocity along the bone, so the tail moves on the sphere of
                        // radius length instead of stretching.
                        joint.Velocity-=direction*Vector3.Dot(joint.Velocity,direction);
                        // A tail that the body capsules moved loses 75 percent of its velocity,
                        // and any speed above .35 is clamped.
                        if(Vector3.DistanceSquared(beforeBody,joint.Tail)> 1e-9f)joint.Velocity*=.25f;
                        float speed=joint.Velocity.Length();if(speed>.35f)joint.Velocity*=.35f/speed;
                    }
                }
                // model is the rotation, in the bone's own frame, that turns the rest direction
                // onto the simulated tail.
                Quaternion model=Quaternion.Normalize(Quaternion.Inverse(rotation)*FromTo(rest,joint.Tail-origin)*rotation);
                float impactAmount=0;
                if(joint.Group==1&&enabled&&!reset&&strength>0)
                {
                    windHorizontal=new Vector3(MotionVelocity.X,0,MotionVelocity.Z);
                    impactHorizontal=new Vector3(impactLocal.X,0,impactLocal.Z);
                    // Motion makes the rest target lag; horizontal impacts move it opposite their direction.
                    Vector3 anchorShift=(-windHorizontal*.16f-impactHorizontal*.010f)*strength;
                    // anchorShift is capped at .52 before being multiplied by the bone length, so
                    // a .2 long hair bone shifts its target by at most .104.
                    if(anchorShift.Length()>.52f)anchorShift=Vector3.Normalize(anchorShift)*.52f;
                    Vector3 impactTail=Limit(origin,rest,AvoidBody(origin+rest+anchorShift*length,joint.Group),length,joint.CosLimit,joint.SinLimit);
                    Quaternion impactModel=Quaternion.Normalize(Quaternion.Inverse(rotation)*FromTo(rest,impactTail-origin)*rotation);
                    // Use moderate anchor lag based on the filtered horizontal speed.
                    impactAmount=Math.Clamp(windHorizontal.Length()/1.5f,0,.95f);
                    // A speed of .75 gives impactAmount .5, halfway between the spring result and
                    // the lagging anchor. The amount never exceeds .95.
                    model=Quaternion.Slerp(model,impactModel,impactAmount);
                }
                // Continue the model swing on real actor motion instead of resetting it each frame.
                if(reset||!enabled||strength==0){joint.Swing=Quaternion.Identity;joint.AngularVelocity=Vector3.Zero;}
                else
                {
                    // Derivative of a quaternion gives angular velocity; keep the shortest arc
                    // and clamp storage before damping.
                    Quaternion step=Quaternion.Normalize(Quaternion.Inverse(joint.Swing)*model);
                    // The vector part of the step is roughly half its angle, so multiplying by 8
                    // asks for about four times the remaining angle per second. W<0 flips the step
                    // onto the short way round.
                    float sign=step.W<0?-1:1;Vector3 target=new Vector3(step.X,step.Y,step.Z)*(sign*8);
                    // Caps the angular speed in radians per second: 30 degrees for skirts, 48 for
                    // sleeves, and 42 for hair and ribbons. Hair gains up to about 23 degrees more
                    // at an impactAmount of .95.
                    float maximum=(joint.Group==2?30:joint.Group==3?48:42)*MathF.PI/180;
                    float size=target.Length();
                    // Hair is allowed a little more swing than the shared profile,
                    // scaled by the horizontal motion amount.
                    if(joint.Group==1)maximum+=24*MathF.PI/180*impactAmount;
                    if(size>maximum)target*=maximum/size;
                    // Blends toward the target at rate 18, then integrates the swing by speed*dt
                    // about the velocity's axis.
                    joint.AngularVelocity=Vector3.Lerp(joint.AngularVelocity,target,1-MathF.Exp(-18f*motionDt));
                    float speed=joint.AngularVelocity.Length();
                    if(speed>1e-7f)joint.Swing=Quaternion.Normalize(joint.Swing*Quaternion.CreateFromAxisAngle(joint.AngularVelocity/speed,speed*motionDt));
                    // Total swing is held within twice the cone half-angle, which is 52 degrees
                    // for hair. Reaching that limit stops the angular velocity.
                    float maxAngle=2f*MathF.Acos(Math.Clamp(joint.CosLimit,0,1));float swingAngle=Angle(Quaternion.Identity,joint.Swing);
                    if(swingAngle>maxAngle){joint.Swing=Quaternion.Slerp(Quaternion.Identity,joint.Swing,maxAngle/swingAngle);joint.AngularVelocity=Vector3.Zero;}
                }
                // Swing is applied in the bone's local frame, after the composed rotation.
                rotation=Quaternion.Normalize(rotation*joint.Swing);
            }
            Poses[node]=MakePose(origin,rotation);
        }
        // Diagnostics measure skirt probe depth before protection runs, so the effect of
        // ProtectSkirt can be compared with the later measure.
        if(CollectDiagnostics)LastUncorrectedPenetration=MeasureClothPenetration();
        if(enabled&&strength>0)
        {
            ProtectSkirt(motionDt,reset);
            if(SleeveProtection)ProtectSleeves(motionDt,reset);
        }
        else foreach(Panel panel in panels){panel.Opening=0;panel.Contact=Quaternion.Identity;}
        if(CollectDiagnostics)MaxClothPenetration=MeasureClothPenetration();
        // initialized stays false after a disabled or zero-strength frame, so the next active
        // frame becomes a reset.
        previousPosition=rootPosition;previousMotionPosition=worldVelocityTarget;previousRotation=rootRotation;previousScale=scale;initialized=enabled&&strength>0;
    }
    /// <summary>
    /// Hair is pushed out of a capsule of radius .18 set slightly above and ahead of slot 10. Hair,
    /// sleeves and ribbons must also leave a .12 capsule between slots 0 and 8. Skirts get nothing
    /// here, since ProtectSkirt handles them.
    /// </summary>
    private Vector3 AvoidBody(Vector3 p,int group)
    {
        if(group==1&&humans[10]>=0)
        {
            Pose head=basePoses[humans[10]];
            p=Capsule(p,head.Position+Vector3.Transform(new Vector3(0,.16f,.015f),head.Rotation),head.Position+Vector3.Transform(new Vector3(0,.19f,.015f),head.Rotation),.18f);
        }
        if((group==1||group==3||group==4)&&humans[0]>=0&&humans[8]>=0)
            p=Capsule(p,basePoses[humans[0]].Position,basePoses[humans[8]].Position,.12f);
        return p;
    }
    /// <summary>
    /// The absolute dot makes q and -q, which are the same rotation, give an angle of 0.
    /// </summary>
    private static float Angle(Quaternion a,Quaternion b)=>2*MathF.Acos(Math.Clamp(MathF.Abs(Quaternion.Dot(a,b)),0,1));
    /// <summary>
    /// Closest point on segment ab; a degenerate segment returns a.
    /// </summary>
    private static Vector3 Nearest(Vector3 p,Vector3 a,Vector3 b){Vector3 line=b-a;float length=line.LengthSquared();return a+line*(length>1e-8f?Math.Clamp(Vector3.Dot(p-a,line)/length,0,1):0);}
    /// <summary>
    /// Returns the single deepest push out of four leg shapes. Pairs 0 and 1 are the upper segments
    /// with ClothClearance, and pairs 2 and 3 are the tapered lower ones. The push points away from
    /// the segment axis with the depth as its length, and a point on the axis itself is skipped.
    /// </summary>
    private Vector3 LegPush(Vector3 p)
    {
        Vector3 push=Vector3.Zero;float depth=0;
        for(int pair=0;pair<4;pair++)
        {
            int side=pair%2,parent=humans[(pair<2?1:3)+side],child=humans[(pair<2?3:5)+side];
            if(parent< 0||child<0)continue;
            Vector3 delta=p-Nearest(p,basePoses[parent].Position,basePoses[child].Position);float distance=delta.Length();
            float amount=pair<2?ClothClearance-distance:-LowerLegGap(p,basePoses[parent].Position,basePoses[child].Position);
            if(amount>depth&&distance>1e-6f){push=delta*(amount/distance);depth=amount;}
        }
        return push;
    }
    /// <summary>
    /// Gives the signed distance from p to a capsule from knee to ankle whose radius tapers with
    /// the projection along the segment.
    /// </summary>
    private static float LowerLegGap(Vector3 p,Vector3 knee,Vector3 ankle)
    {
        // Calves and ankles are tapered. Keep the guard closer where the cloth passes the
        // smaller ankle/lower calf than over a wider knee, while still avoiding contact.
        Vector3 segment=ankle-knee;
        float t=Math.Clamp(Vector3.Dot(p-knee,segment)/MathF.Max(segment.LengthSquared(),1e-8f),0,1);
        // The radius shrinks linearly from .105 at the knee to .07 at the ankle, so halfway along
        // it is .0875.
        float radius=.105f-.035f*t;
        return Vector3.Distance(p,knee+segment*t)-radius;
    }
    /// <summary>
    /// Deepest leg penetration of any skirt probe on the current Poses, or 0 when all are clear.
    /// </summary>
    internal float MeasureClothPenetration()
    {
        float depth=0;
        foreach(Panel panel in panels)if(panel.Group==2)foreach(SkinVertex probe in panel.Probes)depth=MathF.Max(depth,LegPush(Skin(probe,Poses)).Length());
        return depth;
    }
    /// <summary>
    /// Sets the root to an absolute target rotation and turns every descendant about the root
    /// position by the same change. Calling it with a new target therefore replaces the earlier
    /// turn rather than adding to it.
    /// </summary>
    private void TurnPanel(Panel panel,Quaternion target)
    {
        Pose root=Poses[panel.Root];Quaternion delta=Quaternion.Normalize(target*Quaternion.Inverse(root.Rotation));
        root=MakePose(root.Position,target);Poses[panel.Root]=root;
        foreach(int child in panel.Descendants)
        {
            Pose pose=Poses[child];
            pose.Position=root.Position+Vector3.Transform(pose.Position-root.Position,delta);
            pose.Rotation=Quaternion.Normalize(delta*pose.Rotation);
            Poses[child]=MakePose(pose.Position,pose.Rotation);
        }
    }
    /// <summary>
    /// For each skirt panel, reapplies the stored opening plus jump lift about the axis taken into
    /// the parent's frame. It relaxes the opening after a clear period, then opens further until no
    /// probe is inside the leg shapes. The starting rotation is the simulated root rotation,
    /// captured before the first turn.
    /// </summary>
    private void ProtectSkirt(float dt,bool reset)
    {
        foreach(Panel panel in panels)if(panel.Group==2)
        {
            Quaternion rootRotation=Poses[panel.Root].Rotation;
            if(reset){panel.Opening=panel.ReleaseTime=0;}
            Vector3 axis=Vector3.Transform(panel.AxisLocal,Poses[definition[panel.Root].Parent].Rotation);
            TurnPanel(panel,Quaternion.Normalize(Quaternion.CreateFromAxisAngle(axis,MathF.Min(MaxContactOpening,panel.Opening+jumpLift))*rootRotation));
            float gap=10;
            foreach(SkinVertex probe in panel.Probes)gap=MathF.Min(gap,BodyGap(Skin(probe,Poses)));
            // ReleaseTime grows only while every probe is more than .01 outside. After .45 s, the
            // opening closes at .18 rad/s.
            panel.ReleaseTime=gap>.01f?panel.ReleaseTime+dt:0;
            if(panel.ReleaseTime>.45f)
            {
                panel.Opening=MathF.Max(0,panel.Opening-.18f*dt);
                TurnPanel(panel,Quaternion.Normalize(Quaternion.CreateFromAxisAngle(axis,MathF.Min(MaxContactOpening,panel.Opening+jumpLift))*rootRotation));
            }
            // Each iteration linearizes the distance into a root-joint rotation.  A single conservative
            // step is tangent only locally, so repeated resolves handle the rapid nonlinear pass across
            // an edge instead of trying to reach the whole clearance offset in one increment.
            for(int iteration=0;iteration<24;iteration++)
            {
                Vector3 pivot=Poses[panel.Root].Position;
                float requestedAngle=0;
                foreach(SkinVertex probe in panel.Probes)
                {
                    Vector3 original=Skin(probe,Poses),push=LegPush(original);float depth=push.Length();
                    // Probes less than .0005 inside are ignored.
                    if(depth<5e-4f)continue;
                    Vector3 derivative=Vector3.Zero;
                    // Add sums, for bones inside this skirt only, how fast the skinned point moves
                    // per radian of root turn: the axis crossed with the lever from the pivot,
                    // times the weight.
                    void Add(int bone,Vector3 local,float weight)
                    {
                        if(weight<=0||skirtRoot[bone]!=panel.Root)return;
                        Vector3 current=Vector3.Transform(local,Poses[bone].SkinMatrix);
                        derivative+=Vector3.Cross(axis,current-pivot)*weight;
                    }
                    Add(probe.B0,probe.L0,probe.Weights.X);Add(probe.B1,probe.L1,probe.Weights.Y);
                    Add(probe.B2,probe.L2,probe.Weights.Z);Add(probe.B3,probe.L3,probe.Weights.W);
                    // allowed is that speed along the push direction, and depth/allowed is the
                    // angle needed. For example, depth .01 over .25 asks for .04 rad; requests are
                    // capped at .08 and the largest over all probes is kept.
                    float allowed=Vector3.Dot(derivative,push/depth);
                    if(allowed>5e-3f)requestedAngle=MathF.Max(requestedAngle,MathF.Min(.08f,depth/allowed));
                }
                if(requestedAngle<1e-6f||panel.Opening+jumpLift>=MaxContactOpening)break;
                // Each pass takes only 85 percent of the request, at most .068 rad, and holds
                // opening plus jumpLift within MaxContactOpening.
                panel.Opening=MathF.Min(MaxContactOpening-jumpLift,panel.Opening+requestedAngle*.85f);
                TurnPanel(panel,Quaternion.Normalize(Quaternion.CreateFromAxisAngle(axis,panel.Opening+jumpLift)*rootRotation));
            }
        }
    }
    /// <summary>
    /// Deepest push out of the hand guards. allowance shrinks every radius, and a guard shrunk to
    /// zero is skipped. The box test rejects points before the segment distance is computed.
    /// </summary>
    private Vector3 HandPush(Vector3 p,float allowance=0)
    {
        Vector3 push=Vector3.Zero;float depth=0;
        for(int index=0;index<handGuardCount;index++)
        {
            ref readonly HandGuard guard=ref handGuards[index];float radius=guard.Radius-allowance;
            if(radius<=0||p.X<guard.Min.X||p.X>guard.Max.X||p.Y<guard.Min.Y||p.Y>guard.Max.Y||p.Z<guard.Min.Z||p.Z>guard.Max.Z)continue;
            Vector3 delta=p-(guard.A+guard.AB*Math.Clamp(Vector3.Dot(p-guard.A,guard.AB)*guard.InverseLength,0,1));float distanceSquared=delta.LengthSquared();
            if(distanceSquared>=radius*radius||distanceSquared<1e-12f)continue;
            float distance=MathF.Sqrt(distanceSquared),amount=radius-distance;
            if(amount>depth){depth=amount;push=delta*(amount/distance);}
        }
        return push;
    }
    /// <summary>
    /// Same test as HandPush, returning only the deepest depth.
    /// </summary>
    private float HandDepth(Vector3 p,float allowance=0)
    {
        float depth=0;
        for(int index=0;index<handGuardCount;index++)
        {
            ref readonly HandGuard guard=ref handGuards[index];float radius=guard.Radius-allowance;
            if(radius<=0||p.X<guard.Min.X||p.X>guard.Max.X||p.Y<guard.Min.Y||p.Y>guard.Max.Y||p.Z<guard.Min.Z||p.Z>guard.Max.Z)continue;
            Vector3 delta=p-(guard.A+guard.AB*Math.Clamp(Vector3.Dot(p-guard.A,guard.AB)*guard.InverseLength,0,1));float squared=delta.LengthSquared();
            if(squared>=radius*radius||squared<=1e-12f)continue;
            depth=MathF.Max(depth,radius-MathF.Sqrt(squared));
        }
        return depth;
    }
    /// <summary>
    /// Both wrappers pass straight through to HandPush with the given allowance.
    /// </summary>
    private Vector3 SleevePush(Vector3 p,float allowance=0)=>AdjustedHandPush(p,allowance);
    private Vector3 AdjustedHandPush(Vector3 p,float allowance)=>HandPush(p,allowance);
    /// <summary>
    /// Deepest hand-guard penetration over sleeve probes, beyond each probe's cuff allowance.
    /// </summary>
    internal float MeasureSleevePenetration()
    {
        float depth=0;
        foreach(Panel panel in panels)if(panel.Group==3)for(int i=0;i<panel.Probes.Length;i++)depth=MathF.Max(depth,SleevePush(Skin(panel.Probes[i],Poses),panel.CuffAllowance[i]).Length());
        return depth;
    }
    internal float SleeveSurfacePenetration(Vector3 point,float originalCuffAllowance)=>SleevePush(point,originalCuffAllowance).Length();
    /// <summary>
    /// Depth against the hand guards with no allowance.
    /// </summary>
    internal float HandSurfacePenetration(Vector3 point)=>HandDepth(point,0);
    /// <summary>
    /// Deepest hand-probe depth of a panel beyond its allowances. It returns early once the depth
    /// is above stopAbove, so the result is then only known to exceed that bound.
    /// </summary>
    private float PanelHandDepth(Panel panel,float stopAbove=float.PositiveInfinity)
    {
        float depth=0;
        for(int i=0;i<panel.HandProbes.Length;i++)
        {
            depth=MathF.Max(depth,HandDepth(Skin(panel.HandProbes[i],Poses),panel.HandAllowance[i]));
            if(depth>stopAbove)return depth;
        }
        return depth;
    }
    /// <summary>
    /// For each sleeve panel, measures hand penetration on the simulated pose and applies the kept
    /// Contact. It relaxes Contact after a clear period, then takes up to two corrective turns. The
    /// change in Contact per frame is rate-limited, and a result deeper than the uncorrected pose
    /// is cut back by bisection before a final rate limit.
    /// </summary>
    private void ProtectSleeves(float dt,bool reset)
    {
        foreach(Panel panel in panels)if(panel.Group==3)
        {
            if(reset){panel.Contact=Quaternion.Identity;panel.ReleaseTime=0;}
            Quaternion original=panel.Contact;
            // neutral is the root rotation from Step, and parent is its parent's rotation. Target
            // moves Contact from parent space into world space before applying it to neutral.
            Quaternion neutral=Poses[panel.Root].Rotation,parent=Poses[definition[panel.Root].Parent].Rotation;
            Quaternion Target()=>Quaternion.Normalize(parent*panel.Contact*Quaternion.Inverse(parent)*neutral);
            // depth is taken before any turn, on the pose Step left, and later serves as the
            // no-worse bound.
            float depth=PanelHandDepth(panel);
            TurnPanel(panel,Target());
            float bodyDepth=0;
            for(int i=0;i<panel.Probes.Length;i++)bodyDepth=MathF.Max(bodyDepth,SleevePush(Skin(panel.Probes[i],Poses),panel.CuffAllowance[i]).Length());
            // The current distance may already be separated while its earlier rotation
            // is still a local minimum. Keep drawing the deterministic response target
            // toward neutral until this cloth state itself has separated.
            if(bodyDepth<5e-4f&&depth<5e-4f&&Angle(panel.Contact,Quaternion.Identity)<1e-4f)continue;
            // ReleaseTime counts while sleeve probes stay within .001 of their cuff allowance.
            // After .45 s, Contact eases toward identity at .18 rad/s.
            panel.ReleaseTime=bodyDepth<.001f?panel.ReleaseTime+dt:0;
            if(panel.ReleaseTime>.45f)
            {
                float angle=Angle(panel.Contact,Quaternion.Identity);
                panel.Contact=angle>1e-4f?Quaternion.Slerp(panel.Contact,Quaternion.Identity,MathF.Min(1,.18f*dt/angle)):Quaternion.Identity;
                TurnPanel(panel,Target());
            }
            // At most two passes, stopping as soon as no hand probe is more than .0005 inside.
            for(int iteration=0;iteration<2;iteration++)
            {
                bool penetrates=false;
                for(int i=0;i<panel.HandProbes.Length;i++)if(HandDepth(Skin(panel.HandProbes[i],Poses),panel.HandAllowance[i])>.0005f){penetrates=true;break;}
                if(!penetrates)break;
                // Sum the rotations each penetrating hand probe asks for around the panel root
                // and take a bounded step toward clearing the deepest one.
                Vector3 probeDirection=Vector3.Zero;float probeDepth=0;
                for(int index=0;index<panel.HandProbes.Length;index++)
                {
                    SkinVertex vertex=panel.HandProbes[index];
                    Vector3 point=Skin(vertex,Poses);
                    Vector3 push=AdjustedHandPush(point,panel.HandAllowance[index]);float amount=push.Length();
                    if(amount<5e-4f)continue;
                    // Do not project through an arbitrary final bone order; one root step
                    // rigidly turns this panel and its whole unprotected skeleton further away.
                    Vector3 pivot=Poses[panel.Root].Position,lever=default;
                    // lever is the weighted offset from the pivot of the probe's in-panel bone
                    // positions. Influences from bones outside the panel add nothing.
                    void AddPointLever(int bone,Vector3 local,float weight){if(weight>0&&sleeveRoot[bone]==panel.Root)lever+=(Vector3.Transform(local,Poses[bone].SkinMatrix)-pivot)*weight;}
                    AddPointLever(vertex.B0,vertex.L0,vertex.Weights.X);AddPointLever(vertex.B1,vertex.L1,vertex.Weights.Y);
                    AddPointLever(vertex.B2,vertex.L2,vertex.Weights.Z);AddPointLever(vertex.B3,vertex.L3,vertex.Weights.W);
                    // lever crossed with the push direction gives the turn axis, and
                    // amount/magnitude estimates the angle, capped at .07. The axes are summed,
                    // each weighted by its angle.
                    Vector3 rotation=Vector3.Cross(lever,push/amount);float magnitude=rotation.Length();
                    if(magnitude>5e-3f){probeDirection+=rotation*(amount/magnitude);probeDepth=MathF.Max(probeDepth,MathF.Min(.07f,amount/magnitude));}
                }
                if(probeDirection.LengthSquared()<1e-10f||probeDepth<1e-3f)break;
                // The summed axis is moved into parent space, turned by 70 percent of the largest
                // angle and applied before the existing Contact. The whole Contact is then held to
                // .30 rad.
                Quaternion candidate=Quaternion.Normalize(Quaternion.CreateFromAxisAngle(Vector3.Transform(Vector3.Normalize(probeDirection),Quaternion.Inverse(parent)),probeDepth*.7f)*panel.Contact);
                float turn=Angle(candidate,Quaternion.Identity);
                if(turn>.30f)candidate=Quaternion.Slerp(Quaternion.Identity,candidate,.30f/turn);
                panel.Contact=candidate;
                TurnPanel(panel,Target());
            }
            // surfaceDepth is the uncorrected depth, with a floor of .0005.
            float surfaceDepth=MathF.Max(5e-4f,depth);
            Quaternion rawContact=panel.Contact;
            panel.Contact=original;TurnPanel(panel,Target());
            // traded is true when the frame's starting Contact, on this frame's pose, is deeper
            // than the uncorrected pose by more than .001. Contact may then change by 2 rad/s
            // instead of .6, which at dt .02 is .04 rather than .012 rad.
            bool traded=PanelHandDepth(panel,surfaceDepth+1e-3f)>surfaceDepth+1e-3f;
            panel.Contact=rawContact;
            float unrampedTurn=Angle(original,panel.Contact),maximumTurn=(traded?2:.6f)*dt;
            if(!reset&&unrampedTurn>maximumTurn)panel.Contact=Quaternion.Slerp(original,panel.Contact,maximumTurn/unrampedTurn);
            TurnPanel(panel,Target());
            // Five bisection steps find the largest fraction of Contact from identity, to within
            // 1/32, that is no deeper than surfaceDepth plus .0001. Identity itself is the
            // uncorrected pose.
            if(PanelHandDepth(panel,surfaceDepth+1e-4f)>surfaceDepth+1e-4f)
            {
                // The cloth turn is rate-limited for continuity. When a frame has
                // too little remaining depth for that allowance, reduce that one
                // resulting correction so the fitting keeps the same no-worse rule.
                Quaternion unresolved=panel.Contact;float low=0,high=1;
                for(int index=0;index<5;index++)
                {
                    float midpoint=(low+high)*.5f;
                    panel.Contact=Quaternion.Slerp(Quaternion.Identity,unresolved,midpoint);
                    TurnPanel(panel,Target());
                    if(PanelHandDepth(panel,surfaceDepth+1e-4f)<=surfaceDepth+1e-4f)low=midpoint;else high=midpoint;
                }
                panel.Contact=Quaternion.Slerp(Quaternion.Identity,unresolved,low);
                TurnPanel(panel,Target());
            }
            // The bisected Contact is rate-limited again from the frame's starting Contact before
            // the final turn.
            rawContact=panel.Contact;
            panel.Contact=original;
            TurnPanel(panel,Target());
            panel.Contact=rawContact;
            unrampedTurn=Angle(original,panel.Contact);
            if(!reset&&unrampedTurn>maximumTurn)panel.Contact=Quaternion.Slerp(original,panel.Contact,maximumTurn/unrampedTurn);
            TurnPanel(panel,Target());
        }
        if(CollectDiagnostics)MaxSleevePenetration=MeasureSleevePenetration();
    }
    /// <summary>
    /// Moves p out to the capsule surface when it is inside. A point outside, or exactly on the
    /// axis, is returned unchanged.
    /// </summary>
    private static Vector3 Capsule(Vector3 p,Vector3 a,Vector3 b,float radius)
    {
        Vector3 line=b-a;float t=line.LengthSquared()>1e-8f?Math.Clamp(Vector3.Dot(p-a,line)/line.LengthSquared(),0,1):0;
        Vector3 nearest=a+line*t,delta=p-nearest;float distance=delta.LengthSquared();
        return distance<radius*radius&&distance>1e-12f?nearest+delta*(radius/MathF.Sqrt(distance)):p;
    }
    /// <summary>
    /// Keeps the tail direction within the cone around rest and sets its distance to length. With a
    /// 14 degree cone, a direction 30 degrees off is turned in the same plane onto the 14 degree
    /// edge. A zero offset, or one exactly opposite rest, falls back to rest.
    /// </summary>
    private static Vector3 Limit(Vector3 origin,Vector3 rest,Vector3 tail,float length,float cosine,float sine)
    {
        Vector3 initial=rest/length,delta=tail-origin;Vector3 value=delta.LengthSquared()>1e-10f?Vector3.Normalize(delta):initial;
        float along=Vector3.Dot(value,initial);
        if(along<cosine)
        {
            Vector3 orthogonal=value-initial*along;
            value=orthogonal.LengthSquared()>1e-10f?initial*cosine+Vector3.Normalize(orthogonal)*sine:initial;
        }
        return origin+value*length;
    }
    /// <summary>
    /// Shortest-arc rotation from a to b, built by normalizing (cross, 1+dot), which is the
    /// half-angle quaternion. Near-parallel vectors give identity, and near-opposite ones give a
    /// 180 degree turn about an axis perpendicular to a.
    /// </summary>
    private static Quaternion FromTo(Vector3 a,Vector3 b)
    {
        a=Vector3.Normalize(a);b=Vector3.Normalize(b);float dot=Vector3.Dot(a,b);
        if(dot>.999999f)return Quaternion.Identity;
        Vector3 axis=Vector3.Cross(a,b);
        if(dot<-.999999f){axis=Vector3.Normalize(Vector3.Cross(a,MathF.Abs(a.X)<.8f?Vector3.UnitX:Vector3.UnitY));return new Quaternion(axis,0);}
        return Quaternion.Normalize(new Quaternion(axis,1+dot));
    }
    /// <summary>
    /// Stores a guard capsule from node a to node b, with a box grown by the radius and the inverse
    /// squared length used for projection. Nothing is added when either index is -1.
    /// </summary>
    private void AddHand(int a,int b,float radius)
    {
        if(a>=0&&b>=0){Vector3 ab=basePoses[b].Position-basePoses[a].Position;Vector3 start=basePoses[a].Position,end=basePoses[b].Position,margin=new(radius);handGuards[handGuardCount++]=new(){A=start,AB=ab,Min=Vector3.Min(start,end)-margin,Max=Vector3.Max(start,end)+margin,InverseLength=1/MathF.Max(ab.LengthSquared(),1e-8f),Radius=radius};}
    }
    /// <summary>
    /// Cached capsule data read by HandPush and HandDepth. AB is the end minus the start, and
    /// InverseLength is one over its squared length.
    /// </summary>
    private struct HandGuard
    {
        public Vector3 A,AB,Min,Max;
        public float InverseLength,Radius;
    }
}
