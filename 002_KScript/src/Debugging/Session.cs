/*
 * Enums for why a paused debug session stopped and how it should resume.
 */
namespace KScript.Debugging;

public enum StopReason { Entry, Step, Breakpoint, Exception, Pause }
public enum ResumeMode { Continue, StepIn, StepOver, StepOut }
