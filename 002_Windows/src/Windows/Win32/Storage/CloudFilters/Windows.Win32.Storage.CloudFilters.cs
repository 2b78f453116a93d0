namespace Windows.Win32.Storage.CloudFilters
{
    /// <summary>
    /// This wraps the opaque key returned by CfConnectSyncRoot and passed to CfDisconnectSyncRoot.
    /// Equality compares only the stored number.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal readonly struct CF_CONNECTION_KEY : global::System.IEquatable<CF_CONNECTION_KEY>
    {
        internal readonly long Value;

        internal CF_CONNECTION_KEY(long value)
        {
            Value = value;
        }

        /// <summary>
        /// Converting to long is implicit, but building a key from a long is explicit, so an
        /// arbitrary number does not silently become a key.
        /// </summary>
        public static implicit operator long(CF_CONNECTION_KEY value) => value.Value;

        public static explicit operator CF_CONNECTION_KEY(long value) => new CF_CONNECTION_KEY(value);

        public static bool operator ==(CF_CONNECTION_KEY left, CF_CONNECTION_KEY right) => left.Value == right.Value;

        public static bool operator !=(CF_CONNECTION_KEY left, CF_CONNECTION_KEY right) => !(left == right);

        /// <inheritdoc/>
        public bool Equals(CF_CONNECTION_KEY other) => Value == other.Value;

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is CF_CONNECTION_KEY other && Equals(other);

        /// <inheritdoc/>
        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Gets a string representation for this instance.
        /// </summary>
        /// <returns>A string that represents the current <see cref="CF_CONNECTION_KEY"/>.</returns>
        public override string ToString() => $"0x{Value:x}";
    }
}
