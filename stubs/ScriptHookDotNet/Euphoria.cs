// Stand-in for HazardX's .NET ScriptHook (GTA.Euphoria namespace): the helpers record their
// settings and whether they run; no body physics. Not the real API; written from Liberty Hand's calls only.
namespace GTA.Euphoria
{
    public enum GrabMethod { LocalOrigin }

    public abstract class EuphoriaHelper
    {
        internal EuphoriaHelper() { }
        internal bool Running;
        internal int Starts;
        public void Start() { Running = true; Starts++; }
        public void Stop() { Running = false; }
    }

    public sealed class BodyBalanceHelper : EuphoriaHelper
    {
        internal BodyBalanceHelper() { }
        public float Stiffness { internal get; set; }
        public float Damping { internal get; set; }
        public int MaxSteps { internal get; set; }
    }

    public sealed class ArmsWindmillHelper : EuphoriaHelper
    {
        internal ArmsWindmillHelper() { }
        public bool DisableOnImpact { internal get; set; }
    }

    public sealed class GrabHelper : EuphoriaHelper
    {
        internal GrabHelper() { }
        public GrabMethod GrabMethod { internal get; set; }
        public GTA.@base.iHandleObject ItemToGrab { internal get; set; }
        public Vector3 Offset1 { internal get; set; }
        public Vector3 Offset2 { internal get; set; }
        public float GrabStrength { internal get; set; }
        public float GrabDistance { internal get; set; }
        public bool UseLeftHand { internal get; set; }
        public bool UseRightHand { internal get; set; }
        public bool DontLetGo { internal get; set; }
        public int MaxDuration { internal get; set; }
    }

    /// <summary>What <c>Ped.Euphoria</c> gives.</summary>
    public sealed class PedEuphoria
    {
        internal PedEuphoria() { }
        readonly BodyBalanceHelper _balance = new BodyBalanceHelper();
        readonly ArmsWindmillHelper _arms = new ArmsWindmillHelper();
        readonly GrabHelper _grab = new GrabHelper();
        public BodyBalanceHelper BodyBalance { get { return _balance; } }
        public ArmsWindmillHelper ArmsWindmill { get { return _arms; } }
        public GrabHelper Grab { get { return _grab; } }
    }
}
