using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Serialization;
using Inventor;
using PropertyTools.Configuration;
using PropertyTools.UI;

namespace PropertyTools.Tests;

/// <summary>
/// The rules are matched by PropertyPanelManager.TryMatchCategory(Document) (private; no entry
/// point takes plain data), on a manager given its categories through ApplyConfiguration. The
/// document is a stand-in answering only what the matcher reads: FullFileName, DocumentType and
/// PropertySets (enumerated, then each Property's Name and Value).
/// </summary>
public sealed class DocumentCategoriesTests
{
    [Theory]
    [InlineData("File extension", "", "Is", "ipt", "/work/a.ipt", null, true)]
    [InlineData("File extension", "", "Is", "ipt", "/work/a.iam", null, false)]
    [InlineData("File extension", "", "Is not", "ipt", "/work/a.iam", null, true)]
    [InlineData("File extension", "", "Is not", "ipt", "/work/a.IPT", null, false)]
    [InlineData("File extension", "", "Is", "idw/dwg", "/work/a.dwg", null, true)]
    [InlineData("iProperty", "Vendor", "Is", "ACME", "/work/a.ipt", "ACME", true)]
    [InlineData("iProperty", "Vendor", "Is", "ACME", "/work/a.ipt", "Other", false)]
    [InlineData("iProperty", "Vendor", "Is not", "ACME", "/work/a.ipt", "Other", true)]
    [InlineData("iProperty", "Vendor", "Is not", "ACME", "/work/a.ipt", "ACME", false)]
    [InlineData("iProperty", "Vendor", "Exists", "", "/work/a.ipt", "", true)]
    [InlineData("iProperty", "Vendor", "Exists", "", "/work/a.ipt", null, false)]
    [InlineData("iProperty", "Vendor", "Do not exist", "", "/work/a.ipt", null, true)]
    [InlineData("iProperty", "Vendor", "Do not exist", "", "/work/a.ipt", "ACME", false)]
    public void Rule_MatchesDocument(string sourceType, string propertyName, string op, string value,
        string fileName, string? vendor, bool expected)
    {
        var category = new DocumentCategoryDefinition
        {
            Id = 1,
            Name = "Tested",
            Rules = new List<DocumentCategoryRule>
            {
                new() { Id = 1, SourceType = sourceType, PropertyName = propertyName, Operator = op, Value = value },
            },
        };

        Assert.Equal(expected, MatchCategory(category, FakeDocument(fileName, vendor)) is not null);
    }

    private static DocumentCategoryDefinition? MatchCategory(DocumentCategoryDefinition category, Document document)
    {
        var manager = (PropertyPanelManager)FormatterServices.GetUninitializedObject(typeof(PropertyPanelManager));
        GC.SuppressFinalize(manager);
        manager.ApplyConfiguration(new PropertyToolsConfigurationData { DocumentCategories = new[] { category } });

        MethodInfo match = typeof(PropertyPanelManager).GetMethod(
            "TryMatchCategory", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(Document) }, null)!;
        return (DocumentCategoryDefinition?)match.Invoke(manager, new object[] { document });
    }

    private static Document FakeDocument(string fullFileName, string? vendor)
    {
        var properties = new List<object> { Fake<Property>(("get_Name", _ => "Title"), ("get_Value", _ => "A part")) };
        if (vendor is not null)
            properties.Add(Fake<Property>(("get_Name", _ => "Vendor"), ("get_Value", _ => vendor)));

        PropertySet set = Fake<PropertySet>(("GetEnumerator", _ => properties.GetEnumerator()));
        PropertySets sets = Fake<PropertySets>(("GetEnumerator", _ => new object[] { set }.GetEnumerator()));
        return Fake<Document>(
            ("get_FullFileName", _ => fullFileName),
            ("get_DocumentType", _ => DocumentTypeEnum.kPartDocumentObject),
            ("get_PropertySets", _ => sets));
    }

    private static T Fake<T>(params (string Method, Func<object[], object> Answer)[] answers) =>
        (T)new FakeProxy(typeof(T), answers).GetTransparentProxy();

    /// <summary>Answers the listed interface methods; any other call throws.</summary>
    private sealed class FakeProxy : RealProxy
    {
        private readonly Dictionary<string, Func<object[], object>> m_answers = new();

        public FakeProxy(Type type, (string Method, Func<object[], object> Answer)[] answers) : base(type)
        {
            foreach (var (method, answer) in answers)
                m_answers[method] = answer;
        }

        public override IMessage Invoke(IMessage message)
        {
            var call = (IMethodCallMessage)message;
            return m_answers.TryGetValue(call.MethodName, out var answer)
                ? new ReturnMessage(answer(call.Args), null, 0, call.LogicalCallContext, call)
                : new ReturnMessage(new NotSupportedException("Fake document: " + call.MethodName), call);
        }
    }
}
