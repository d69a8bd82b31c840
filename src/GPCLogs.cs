/*
 * Filters Unity console output by one global level; NONE silences everything, and the levels rise
 * from ALL_EVENTS to FEW_EVENTS.
 */
using UnityEngine;

public class GPCLogs 
{
    private static LogLevel levelToDisplay = LogLevel.SOME_EVENTS;
    
    public enum LogLevel {NONE = 0, ALL_EVENTS, SOME_EVENTS, FEW_EVENTS};
    
    public static void SetLevel(LogLevel newLevel)
    {
        levelToDisplay = newLevel;
    }
    
    internal static void Log(string log, LogLevel eventLevel)
    {
        // With the default SOME_EVENTS, SOME and FEW events print and ALL_EVENTS ones don't.
        if((levelToDisplay != LogLevel.NONE) && (eventLevel >= levelToDisplay))
        {
            Debug.Log(log);
        }
    }
    
    internal static void LogWarning(string log)
    {
        // Warnings show only at SOME_EVENTS or FEW_EVENTS.
        if( levelToDisplay >= LogLevel.SOME_EVENTS )
        {
            Debug.LogWarning(log);
        }
    }
    
    internal static void LogError(string log)
    {
        if(levelToDisplay != LogLevel.NONE)
        {
            Debug.LogError(log);
        }
    }
}
