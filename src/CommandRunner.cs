/*
 * Runs a delegate up to a given number of attempts, calls a recovery action once after the first
 * failure, and wraps the last failure in an exception that carries the caller's message. The three
 * overloads share one loop. They differ only in whether the command returns a value and whether
 * the recovery action receives the caught exception.
 */
using System;

namespace Solvitra.AssetManager.P4API
{
    public class CommandRunner
    {
        /// <summary>
        /// With numberOfRetries 10, attempt 0 fails and the recovery action runs. Attempts 1 to 8
        /// fail quietly with no delay between them. Attempt 9 fails and is rethrown wrapped. An
        /// exception thrown by the recovery action itself leaves unwrapped.
        /// </summary>
        public static T RunWithRetry<T>(Func<T> command, Action actionAtFirstRetry, string finalExceptionMessage, int numberOfRetries)
        {
            for (var retry = 0; retry < numberOfRetries; retry++)
            {
                try
                {
                    return command();
                }
                catch (Exception exception)
                {
                    if (retry == 0)
                    {
                        actionAtFirstRetry();
                    }
                    else if (retry == numberOfRetries - 1)
                    {
                        throw new Exception(finalExceptionMessage, exception);
                    }
                }
            }
            // Reached only when the loop ends without returning or throwing. That happens with
            // numberOfRetries of zero or less, where the command never runs, or with exactly one,
            // where the single failure takes the first-retry branch rather than the final one.
            throw new Exception(finalExceptionMessage);
        }

        public static void RunWithRetry(Action command, Action actionAtFirstRetry, string finalExceptionMessage, int numberOfRetries)
        {
            for (var retry = 0; retry < numberOfRetries; retry++)
            {
                try
                {
                    command();
                    return;
                }
                catch (Exception exception)
                {
                    if (retry == 0)
                    {
                        actionAtFirstRetry();
                    }
                    else if (retry == numberOfRetries - 1)
                    {
                        throw new Exception(finalExceptionMessage, exception);
                    }
                }
            }
            throw new Exception(finalExceptionMessage);
        }

        /// <summary>
        /// Works like the Action overload above, except that the recovery action receives the
        /// exception from the first failure.
        /// </summary>
        public static void RunWithRetry(Action command, Action<Exception> actionAtFirstRetry, string finalExceptionMessage, int numberOfRetries)
        {
            for (var retry = 0; retry < numberOfRetries; retry++)
            {
                try
                {
                    command();
                    return;
                }
                catch (Exception exception)
                {
                    if (retry == 0)
                    {
                        actionAtFirstRetry(exception);
                    }
                    else if (retry == numberOfRetries - 1)
                    {
                        throw new Exception(finalExceptionMessage, exception);
                    }
                }
            }
            throw new Exception(finalExceptionMessage);
        }
    }
}
