// Stand-in for SlimDX: shader "compilation" that reads the source and checks the entry point exists.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace SlimDX.D3DCompiler
{
    [Flags]
    public enum ShaderFlags
    {
        None = 0,
        EnableStrictness = 2048
    }

    [Flags]
    public enum EffectFlags
    {
        None = 0
    }

    /// <summary>A preprocessor definition passed to the compiler.</summary>
    public struct ShaderMacro
    {
    }

    /// <summary>Resolves #include files for the compiler.</summary>
    public interface Include
    {
    }

    /// <summary>The "compiled" shader: it holds the HLSL source, entry point and profile.</summary>
    public class ShaderBytecode : ComObject
    {
        ShaderBytecode(string source, string entryPoint, string profile)
        {
            Source = source;
            EntryPoint = entryPoint;
            Profile = profile;
        }

        internal string Source { get; private set; }
        internal string EntryPoint { get; private set; }
        internal string Profile { get; private set; }

        /// <summary>
        /// Reads the file. Returns null, with compilationErrors naming the file and entry point,
        /// when the source has no function of that name. An unreadable file throws while
        /// Configuration.ThrowOnError is true and otherwise also returns null with the error.
        /// </summary>
        public static ShaderBytecode CompileFromFile(string fileName, string entryPoint, string profile, ShaderFlags shaderFlags, EffectFlags effectFlags, ShaderMacro[] defines, Include include, out string compilationErrors)
        {
            string source;
            try
            {
                source = File.ReadAllText(fileName);
            }
            catch (Exception e) when (!Configuration.ThrowOnError && (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException))
            {
                compilationErrors = fileName + ": error X1507: failed to open source file: " + e.Message;
                return null;
            }

            if (string.IsNullOrEmpty(entryPoint) || !Regex.IsMatch(source, @"\b" + Regex.Escape(entryPoint) + @"\s*\("))
            {
                compilationErrors = fileName + ": error X3501: '" + entryPoint + "': entrypoint not found";
                return null;
            }

            compilationErrors = string.Empty;
            return new ShaderBytecode(source, entryPoint, profile);
        }
    }

    /// <summary>The input signature of a vertex shader, kept with the bytecode it came from.</summary>
    public class ShaderSignature : ComObject
    {
        ShaderSignature(ShaderBytecode bytecode)
        {
            Bytecode = bytecode;
        }

        internal ShaderBytecode Bytecode { get; private set; }

        public static ShaderSignature GetInputSignature(ShaderBytecode shaderBytecode)
        {
            return new ShaderSignature(shaderBytecode);
        }
    }
}
