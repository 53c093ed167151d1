/*
 * Lifecycle states of a game, from title screen to its end states.
 */
namespace ChainPop.Simulation
{
    public enum GameState
    {
        None,
        Title,
        Started,
        Paused,
        Over,
        Won,
        Stopped
    }
}
