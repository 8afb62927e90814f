namespace OceanSaver
{
    // what the user can set
    internal class Settings
    {
        public float DensityScale = 1;       // density multiplier; above 1 spaces the bodies wider
        public float SceneSeconds = 30;      // scene change interval (s)
    }
}
