/*
 * Log accepts a message string and returns without using it.
 */
namespace AmbientFlow.Infrastructure.Services;

public static class LogHelper
{
    public static void Log(string msg)
    {
       
    }
}
