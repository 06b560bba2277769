using System;

namespace RepCommon
{
    /// <summary>An error known by its number; its text lives in the resources, not here.</summary>
    public class UEG_Exception : Exception
    {
        public readonly int Numero;
        public UEG_Exception(int numero) : base("UEG " + numero) { Numero = numero; }
    }

    /// <summary>Thrown to give up a job quietly: the caller rolls back.</summary>
    public class CancelException : Exception
    {
    }
}
