namespace LanleLia.Tests
{
    using LanleLia.Localisation;
    using Xunit;

    /// <summary>
    /// Value names are shown through StringManager, which looks them up in the Language resources.
    /// </summary>
    public class LocalisationTests
    {
        [Fact]
        public void GetString_FindsValueNameAndFallsBackToUnknownName()
        {
            Assert.Equal("Projected LEX (8 h)", StringManager.GetString("ProjLex8"));
            Assert.Equal("LAFT3eq", StringManager.GetString("LAFT3eq"));
        }
    }
}
