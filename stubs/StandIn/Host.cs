// Stand-in host: one call that gives the example and each test a fresh host (objects, time,
// physics, rendering, network role, BepInEx folder, game statics).
namespace StandIn
{
    public static class Host
    {
        /// <summary>Empties the host and points BepInEx at <paramref name="bepinexRoot"/>.</summary>
        public static void Reset(string bepinexRoot)
        {
            Engine.Reset();
            PhysicsWorld.Reset();
            RenderWorld.Reset();
            Network.Reset();
            BepInExHost.Reset(bepinexRoot);
            Characters.Reset();
            GameWorld.Reset();
        }
    }
}
