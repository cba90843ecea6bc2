using Xunit;
using zenroZo.Codes;

namespace zenroZo.Tests;

public class CodesTests
{
    [Fact]
    public void EmbeddedRegistryLoadsWithoutErrors()
    {
        var reg = CodeRegistry.LoadEmbedded();
        Assert.NotNull(reg);
        Assert.Empty(reg.Errors);
        Assert.Empty(CodeProgrammer.CatalogProblems(reg));
    }
}
