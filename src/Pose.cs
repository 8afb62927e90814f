namespace OceanSaver
{
    // one body's state in a frame
    internal struct Pose
    {
        public V3 P;            // position
        public Q R;             // orientation
        public float S;         // size
        public float Glow;
        public float Calm;      // how much of the extra spin Finish holds back
        public float Tint;      // even base plus a fraction, see Choreo.TintScale
        public float A;         // flash phase, -1..1
    }
}
