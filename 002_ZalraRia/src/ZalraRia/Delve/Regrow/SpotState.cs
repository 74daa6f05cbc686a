/*
 * The states of a regrowable spot and the outcomes of checking one.
 */
namespace ZalraRia.Delve.Regrow
{
    public enum SpotState { Whole, Damaged, Missing }
    public enum SpotOutcome { Whole, Waiting, Near, Built, Restore, Replace }
}
