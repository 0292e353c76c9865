/*
 * Generic interface through which progress values of type T are reported.
 */
using System;


namespace CalreVex.WaspClassLibrary.Programming
{
    public interface IProgress<T>
    {
        void Report(T param);
    }
}
