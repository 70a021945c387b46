using System.Collections.Generic;
using PropertyTools.Configuration;
using PropertyTools.UI;

namespace PropertyTools.Tests;

/// <summary>
/// Document category rules, as the panel applies them to the stand-in's sample documents: the
/// category is saved through the configuration store and handed to the panel, and the panel shows
/// the category the opened document matches ("Other" when none does).
/// </summary>
public sealed class DocumentCategoriesTests
{
    [Theory]
    [InlineData("File extension", "", "Is", "ipt", "Post.ipt", true)]
    [InlineData("File extension", "", "Is", "ipt", "Cart.iam", false)]
    [InlineData("File extension", "", "Is not", "ipt", "Cart.iam", true)]
    [InlineData("File extension", "", "Is not", "ipt", "Post.ipt", false)]
    [InlineData("File extension", "", "Is", "idw/dwg", "Cart.idw", true)]
    [InlineData("iProperty", "Finish", "Is", "Anodised", "Post.ipt", true)]
    [InlineData("iProperty", "Finish", "Is", "Anodised", "Handle.ipt", false)]
    [InlineData("iProperty", "Finish", "Is not", "Anodised", "Handle.ipt", true)]
    [InlineData("iProperty", "Finish", "Is not", "Anodised", "Post.ipt", false)]
    [InlineData("iProperty", "Weight Class", "Exists", "", "Base Plate.ipt", true)]
    [InlineData("iProperty", "Weight Class", "Exists", "", "Post.ipt", false)]
    [InlineData("iProperty", "Weight Class", "Do not exist", "", "Post.ipt", true)]
    [InlineData("iProperty", "Weight Class", "Do not exist", "", "Base Plate.ipt", false)]
    [InlineData("Document sub-type", "", "Is not", "Virtual", "Post.ipt", true)]
    public void Rule_MatchesDocument(string sourceType, string propertyName, string op, string value, string sample, bool expected)
    {
        using var panel = new PanelHarness();
        panel.ConfigureCategories(new DocumentCategoryDefinition
        {
            Id = 1,
            Name = "Tested",
            Rules = new List<DocumentCategoryRule>
            {
                new() { Id = 1, SourceType = sourceType, PropertyName = propertyName, Operator = op, Value = value },
            },
        });

        panel.Open(sample);

        Assert.Equal(expected ? "Tested" : "Other", ((PropertyPanelValues)PanelHarness.Field(panel.Control, "m_loadedValues")!).DocumentCategory);
    }
}
