/*
 * Declares a three-valued enum whose members default to 0, 1 and 2.
 */
namespace Annotations;
public enum Mode{Zero,One,Two}
