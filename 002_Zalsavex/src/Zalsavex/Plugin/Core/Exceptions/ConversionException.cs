/*
 * Conversion failure derived from ApplicationException; CreateMesh in MeshExtensions throws it for
 * unsupported face sizes.
 */
using System;
using Almetia.Core.Model.Assets;


namespace Zalsavex.Plugin.Core.Exceptions
{
    public class ConversionException : ApplicationException
    {
        public ConversionException(string message) : base(message)
        {
        }
    }
}
