/*
 * Enumerations for loop mode, playback, loading, observer health, visualizer style and drone
 * behaviour mode. No values are given, so each member's integer is its position, starting at zero.
 */
namespace sPEAKer.Scripts {
    public enum LoopState {
        None,
        All,
        One
    }

    public enum PlaybackState {
        Stopped,
        Playing,
        Paused
    }

    public enum LoadingState {
        Loaded,
        Loading,
        Error
    }

    public enum ObserverState {
        Healthy,
        SuspectedMissing,
        ConfirmedMissing,
        Recovering
    }

    public enum VisualizerType {
        FrequencyBars,
        Orbs,
        Waveform,
        Star,
        Poly
    }

    public enum DroneBehaviourMode {
        Orbiting,
        Manual,
        Hovering
    }
}
