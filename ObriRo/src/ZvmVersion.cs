/*
 * Names fixed three-part release versions for comparison with version values elsewhere in the
 * program.
 */
namespace ObriRo
{
    public static class ZvmVersion
    {
        /// <summary>
        /// The revision of each constant is undefined (-1), so it compares below any four-part
        /// version with the same first three numbers: new Version(9, 7, 40) is less than
        /// 9.7.40.2235 and not equal to it.
        /// </summary>
        public static readonly Version KnobcreekU4 = new(9, 7, 40);
        public static readonly Version KnobcreekU4P1 = new(9, 7, 41);
        public static readonly Version KnobcreekU4P2 = new(9, 7, 42);
        public static readonly Version KnobcreekU4P3 = new(9, 7, 43);

        /// <summary>
        /// Versions compare field by field with the major number first, so KnobcreekU4P3 (9.7.43)
        /// sorts below LagavulinU1P1 (10.0.11).
        /// </summary>
        public static readonly Version LagavulinU1P1 = new(10, 0, 11);
        public static readonly Version LagavulinU1P2 = new(10, 0, 12);

        public static readonly Version FY23Q4 = new(10, 0, 20);
        public static readonly Version FY23Q4P1 = new(10, 0, 21);
        public static readonly Version FY23Q4P2 = new(10, 0, 22);

        public static readonly Version Z10U3 = new(10, 0, 30);
        public static readonly Version Z10U3P1 = new(10, 0, 31);
        public static readonly Version Z10U4 = new(10, 0, 40);
        public static readonly Version Z10U4P1 = new(10, 0, 41);
        public static readonly Version Z10U4P2 = new(10, 0, 42);
        public static readonly Version Z10U5 = new(10, 0, 50);
        public static readonly Version Z10U5P1 = new(10, 0, 51);
        public static readonly Version Z10U5P2 = new(10, 0, 52);
        public static readonly Version Z10U6 = new(10, 0, 60);
        public static readonly Version Z10U6P1 = new(10, 0, 61);
        public static readonly Version Z10U7 = new(10, 0, 70);
    }
}
