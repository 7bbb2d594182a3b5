/*
 * Enumerates eight call steps, from countdown ticks through finishing.
 */
namespace Evnenex.Core;

public enum CallStep {
    CountdownBegan,
    CountdownTick,
    CountdownEnded,
    Start,
    FinishBegan,
    FinishTick,
    CallBack,
    Finish,
}
