/*
 * Access levels numbered 0 to 4, so levels can be compared by order.
 */
namespace AdpCore;

public enum AccessLevel { None = 0, Read = 1, Write = 2, Modify = 3, Full = 4 }
