/*
 * An exception carrying a numeric error code; when no message is given, the message is a generic
 * conversion error that names the code.
 */
using System;

namespace VersionConverter.Common
{
    public class VersionConverterException : Exception
    {
        public VersionConverterException(int code)
            : this(code, $"Ошибка конвертации (код {code})")
        {
        }

        public VersionConverterException(int code, string message)
            : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }
}
