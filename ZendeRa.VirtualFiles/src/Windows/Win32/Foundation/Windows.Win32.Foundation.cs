using global::System;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A one-byte signed character, kept at the same size as the native type so that arrays of it
    /// match native layout.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal readonly struct CHAR : global::System.IEquatable<CHAR>
    {
        internal readonly sbyte Value;

        internal CHAR(sbyte value)
        {
            Value = value;
        }

        public static implicit operator sbyte(CHAR value) => value.Value;

        public static explicit operator CHAR(sbyte value) => new CHAR(value);

        public static bool operator ==(CHAR left, CHAR right) => left.Value == right.Value;

        public static bool operator !=(CHAR left, CHAR right) => !(left == right);

        /// <inheritdoc/>
        public bool Equals(CHAR other) => Value == other.Value;

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is CHAR other && Equals(other);

        /// <inheritdoc/>
        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Gets a string representation for this instance.
        /// </summary>
        /// <returns>A string that represents the current <see cref="CHAR"/>.</returns>
        public override string ToString() => $"0x{Value:x}";
    }

    /// <summary>
    /// A character buffer type for interop usages.
    /// </summary>
    internal struct __CHAR_129
    {
        /// <summary>
        /// The fixed length of the buffer.
        /// </summary>
        private const int SpanLength = 129;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _0;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _1;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _2;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _3;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _4;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _5;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _6;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _7;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _8;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _9;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _10;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _11;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _12;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _13;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _14;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _15;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _16;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _17;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _18;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _19;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _20;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _21;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _22;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _23;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _24;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _25;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _26;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _27;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _28;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _29;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _30;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _31;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _32;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _33;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _34;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _35;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _36;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _37;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _38;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _39;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _40;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _41;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _42;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _43;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _44;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _45;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _46;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _47;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _48;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _49;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _50;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _51;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _52;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _53;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _54;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _55;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _56;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _57;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _58;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _59;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _60;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _61;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _62;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _63;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _64;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _65;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _66;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _67;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _68;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _69;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _70;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _71;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _72;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _73;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _74;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _75;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _76;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _77;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _78;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _79;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _80;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _81;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _82;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _83;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _84;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _85;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _86;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _87;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _88;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _89;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _90;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _91;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _92;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _93;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _94;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _95;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _96;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _97;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _98;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _99;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _100;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _101;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _102;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _103;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _104;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _105;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _106;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _107;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _108;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _109;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _110;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _111;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _112;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _113;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _114;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _115;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _116;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _117;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _118;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _119;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _120;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _121;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _122;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _123;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _124;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _125;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _126;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _127;

        /// <summary>
        /// The inline array of type <see cref="CHAR"/>.
        /// </summary>
        internal CHAR _128;

        /// <inheritdoc cref="SpanLength" />
        internal readonly int Length => SpanLength;

        /// <summary>
        /// Gets this struct as a <see cref="Span{T}"/>.
        /// </summary>
        /// <returns>This struct as a 
        /// <see cref="Span{T}"/>.</returns>
        [UnscopedRef]
        internal Span<CHAR> AsSpan() => MemoryMarshal.CreateSpan(ref _0, SpanLength);

        /// <summary>
        /// Gets this struct as a <see cref="ReadOnlySpan{T}"/>.
        /// </summary>
        /// <returns>This struct as a 
        /// <see cref="ReadOnlySpan{T}"/>.</returns>
        [UnscopedRef]
        internal readonly ReadOnlySpan<CHAR> AsReadOnlySpan() => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.AsRef(in _0), SpanLength);

        /// <summary>
        /// Gets an instance from a <see cref="ReadOnlySpan{T}"/>.
        /// </summary>
        /// <param name="value">The <see cref="ReadOnlySpan{T}"/> to get the value from.</param>
        /// <returns>An instance of the struct.</returns>
        public static implicit operator __CHAR_129(ReadOnlySpan<CHAR> value)
        {
            // This starts from default, so every slot is zero before the copy.
            __CHAR_129 retVal = default;
            // CopyTo throws ArgumentException when the input is longer than 129 elements. Input is
            // never truncated.
            value.CopyTo(retVal.AsSpan());
            int remainder = value.Length;
            // The clear zeroes the slots after the copied data. For example, a 5-element input
            // clears slots 5 through 128, which is 124 elements, so the result ends in zeros. An
            // input of exactly 129 leaves no room for a trailing zero.
            retVal.AsSpan().Slice(remainder, SpanLength - remainder).Clear();
            return retVal;
        }
    }

    /// <summary>
    /// A pointer-sized native handle. Equality compares the raw pointer value only and says nothing
    /// about whether the handle is open.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal readonly struct HANDLE : global::System.IEquatable<HANDLE>
    {
        internal readonly unsafe void* Value;

        internal unsafe HANDLE(void* value)
        {
            this.Value = value;
        }

        internal unsafe HANDLE(nint value)
        {
            this.Value = (void*)value;
        }

        internal static HANDLE Null => default;

        /// <summary>
        /// The pointer is cast to an unsigned integer so the comparison with zero holds on both
        /// 32-bit and 64-bit processes.
        /// </summary>
        internal unsafe bool IsNull => (nuint)(nint)this.Value == 0U;

        public static unsafe implicit operator void*(HANDLE value) => value.Value;

        public static unsafe explicit operator HANDLE(void* value) => new HANDLE(value);

        public static unsafe bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

        public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);

        /// <inheritdoc/>
        public unsafe bool Equals(HANDLE other) => this.Value == other.Value;

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is HANDLE other && this.Equals(other);

        /// <inheritdoc/>
        public override unsafe int GetHashCode() => (int)this.Value;

        /// <summary>
        /// Gets a string representation for this instance.
        /// </summary>
        /// <returns>A string that represents the current <see cref="HANDLE"/>.</returns>
        public override unsafe string ToString() => $"0x{(nuint)this.Value:x}";
        public static unsafe implicit operator nint(HANDLE value) => new nint(value.Value);

        public static unsafe explicit operator HANDLE(nint value) => new HANDLE(value.ToPointer());

        public static unsafe explicit operator HANDLE(nuint value) => new HANDLE(value.ToPointer());
    }

    /// <summary>
    /// A native status code. SeverityCode reads its top two bits.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal readonly struct NTSTATUS : global::System.IEquatable<NTSTATUS>
    {
        internal readonly int Value;

        internal NTSTATUS(int value)
        {
            Value = value;
        }

        public static implicit operator int(NTSTATUS value) => value.Value;

        public static explicit operator NTSTATUS(int value) => new NTSTATUS(value);

        public static bool operator ==(NTSTATUS left, NTSTATUS right) => left.Value == right.Value;

        public static bool operator !=(NTSTATUS left, NTSTATUS right) => !(left == right);

        /// <inheritdoc/>
        public bool Equals(NTSTATUS other) => Value == other.Value;

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is NTSTATUS other && Equals(other);

        /// <inheritdoc/>
        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Gets a string representation for this instance.
        /// </summary>
        /// <returns>A string that represents the current <see cref="NTSTATUS"/>.</returns>
        public override string ToString() => $"0x{Value:x}";
        /// <summary>
        /// The cast reinterprets the bits without a range check. For example, an int of -1073741819
        /// becomes 0xC0000005.
        /// </summary>
        public static implicit operator uint(NTSTATUS value) => (uint)value.Value;

        public static explicit operator NTSTATUS(uint value) => new NTSTATUS((int)value);

        internal enum Severity : int
        {
            Success = 0,
            Informational = 1,
            Warning = 2,
            Error = 3,
        }

        /// <summary>
        /// Gets the <see href="https://learn.microsoft.com/windows/win32/api/winnt/nf-winnt-nt_success"/> severity code for this <see cref="NTSTATUS"/>.
        /// </summary>
        internal Severity SeverityCode => (Severity)((Value & 0xC0000000) >> 30);
    }

    /// <summary>
    /// A pointer to a constant, zero-terminated UTF-16 string. The struct does not own the memory,
    /// so the pointed-to buffer must outlive every use of this value.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{DebuggerDisplay}")]
    internal readonly struct PCWSTR : global::System.IEquatable<PCWSTR>
    {
        internal readonly unsafe char* Value;

        internal unsafe PCWSTR(char* value)
        {
            Value = value;
        }

        public static unsafe explicit operator char*(PCWSTR value) => value.Value;

        public static unsafe implicit operator PCWSTR(char* value) => new PCWSTR(value);

        /// <inheritdoc/>
        public unsafe bool Equals(PCWSTR other) => Value == other.Value;

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is PCWSTR other && Equals(other);

        /// <inheritdoc/>
        public override unsafe int GetHashCode() => (int)Value;

        /// <summary>
        /// The length counts characters up to the first zero and excludes the terminator. For
        /// example, "abc" gives 3.
        /// </summary>
        internal unsafe int Length
        {
            get
            {
                char* current = this.Value;
                // A null pointer counts as length 0, so an empty string and a null pointer cannot
                // be told apart here.
                if (current is null)
                {
                    return 0;
                }

                // This walks memory until it finds a zero character, so the buffer must contain
                // one. Without a terminator, the loop reads past the end of the buffer.
                while (*current != '\0')
                {
                    current++;
                }

                // The checked cast throws OverflowException if the scan runs past int.MaxValue
                // characters, rather than returning a wrapped negative length.
                return checked((int)(current - this.Value));
            }
        }

        /// <summary>
        /// Gets a string representation for this instance.
        /// </summary>
        /// <returns>A string that represents the current <see cref="PCWSTR"/>.</returns>
        public override unsafe string ToString() => this.Value is not null ? new string(this.Value) : null;
        internal unsafe ReadOnlySpan<char> AsSpan() => MemoryMarshal.CreateReadOnlySpanFromNullTerminated(this.Value);

        /// <summary>
        /// The debugger display copies the string on every evaluation, so the zero-terminator rule
        /// from Length applies when inspecting a value too.
        /// </summary>
        private string DebuggerDisplay => ToString();
    }

    /// <summary>
    /// A COM status code: negative values are failures, so Failed only reads the sign bit.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal readonly struct HRESULT : global::System.IEquatable<HRESULT>
    {
        internal readonly int Value;

        internal HRESULT(int value)
        {
            Value = value;
        }

        public static implicit operator int(HRESULT value) => value.Value;

        public static explicit operator HRESULT(int value) => new HRESULT(value);

        public static bool operator ==(HRESULT left, HRESULT right) => left.Value == right.Value;

        public static bool operator !=(HRESULT left, HRESULT right) => !(left == right);

        /// <inheritdoc/>
        public bool Equals(HRESULT other) => Value == other.Value;

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is HRESULT other && Equals(other);

        /// <inheritdoc/>
        public override int GetHashCode() => Value.GetHashCode();

        internal bool Failed => Value < 0;

        /// <summary>
        /// Eight hex digits, as Windows prints an HRESULT, for example 0x80070490.
        /// </summary>
        public override string ToString() => $"0x{Value:X8}";
    }

    /// <summary>
    /// The 32-bit Win32 boolean: any value but zero is true.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal readonly struct BOOL : global::System.IEquatable<BOOL>
    {
        internal readonly int Value;

        internal BOOL(int value)
        {
            Value = value;
        }

        public static implicit operator bool(BOOL value) => value.Value != 0;

        public static explicit operator BOOL(int value) => new BOOL(value);

        public static bool operator ==(BOOL left, BOOL right) => left.Value == right.Value;

        public static bool operator !=(BOOL left, BOOL right) => !(left == right);

        /// <inheritdoc/>
        public bool Equals(BOOL other) => Value == other.Value;

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is BOOL other && Equals(other);

        /// <inheritdoc/>
        public override int GetHashCode() => Value.GetHashCode();
    }
}
