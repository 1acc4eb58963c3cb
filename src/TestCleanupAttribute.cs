/*
 * Marker attribute without members; the sample test classes put it on teardown methods.
 */
using System;

namespace Valnetra.Test
{
    public class TestCleanupAttribute : Attribute
    {
    }
}
