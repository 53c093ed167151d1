/*
 * Kinds of artefact the simulation can produce, with None as default.
 */
namespace ChainPop.Simulation
{
    public enum ArtefactType
    {
        None,
        Piece,
        ColoredParticle,
        Mine,
    }
}
