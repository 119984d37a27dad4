/*
 * Selects which audio to capture: the microphone, system output, or both.
 */
namespace ScreenAssist.Services;

public enum AudioCaptureSource { Microphone, SystemAudio, Both }
