using System.Reflection;
using ObroLio.Resources.Langs;

namespace ObroLio.Tests;

public class LangTests
{
    [Fact]
    public void EveryKeyResolvesFromTheEmbeddedResource()
    {
        var keys = typeof(Lang).GetProperties(BindingFlags.Public | BindingFlags.Static)
            .Where(p => p.PropertyType == typeof(string)).ToList();
        Assert.True(keys.Count > 300);
        Assert.All(keys, p => Assert.False(string.IsNullOrEmpty((string?)p.GetValue(null)), p.Name));
    }
}
