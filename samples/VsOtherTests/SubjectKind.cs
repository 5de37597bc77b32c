/*
 * Chooses which subject type the benchmark methods create.
 */
namespace Privero.Samples
{
    public enum SubjectKind
    {
        Queue,
        Replay,
        Subject
    }
}
