/*
 * Declares a four-member enum backed by the integers 0 through 3.
 */
namespace Dictation2
{
    internal enum PipelineStage
    {
        Stage0 = 0,
        Stage1 = 1,
        Stage2 = 2,
        Stage3 = 3,
    }
}
