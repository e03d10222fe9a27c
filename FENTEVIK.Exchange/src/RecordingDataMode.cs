/*
 * Names the recording data choices SIM, EXP and Both.
 */
namespace FENTEVIK.Exchange
{
    public enum RecordingDataMode { SIM, EXP, Both }
}
