/*
 * Marker attribute without members; the sample test classes put it on setup methods.
 */
using System;

namespace Valnetra.Test
{
    public class TestInitializeAttribute : Attribute
    {
    }
}
