namespace Windows.Win32.System.CorrelationVector
{
    /// <summary>
    /// The platform hands this through by pointer only; the 129-character vector keeps the native
    /// size of 130 bytes.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CORRELATION_VECTOR
    {
        internal global::Windows.Win32.Foundation.CHAR Version;
        internal global::Windows.Win32.Foundation.__CHAR_129 Vector;
    }
}
