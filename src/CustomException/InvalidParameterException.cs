/*
 * Exception with only a message; the tests expect it for an empty or missing upload path.
 */
using System;

namespace PELDEBEX.ServerCluster.CustomException
{
    [Serializable]
    public class InvalidParameterException : Exception
    {
        public InvalidParameterException(string message)
            : base(message)
        {
        }
    }
}
