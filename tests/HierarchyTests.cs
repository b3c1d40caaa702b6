/*
 * Checks the hierarchy extension in two ways. One path goes through the plug-in host, where
 * licensing decides whether a tree comes back at all; the other calls PowerHierarchyGenerator
 * directly on the organization's service, where the shape of the tree is asserted. Each test
 * starts from a fresh sample organization, so rows created in one test never reach another. The
 * generator tests show that a tree started from a child case is rooted at its parent, marks the
 * starting record, and carries article and related-case nodes.
 */
using System.Linq;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.PowerPack.PowerHierarchy.Extensions;
using Xunit;

namespace TelriNia.Xrm.PowerPack.Tests
{
    public class HierarchyTests
    {
        [Fact]
        public void PluginRefusesWithoutRegistration()
        {
            // With no licence setting row added, the plug-in answers with Success false and the
            // no-registration message instead of a tree.
            var result = Org.Sample().Run("Hierarchy", "PowerHierarchy" + Org.ChildCase + "|incident");

            Assert.False(result.GetProperty("Success").GetBoolean());
            Assert.Equal("There is no current registration for PowerHierarchy.", result.GetProperty("ErrorMsg").GetString());
        }

        [Fact]
        public void PluginRefusesAStoredKeyItCannotConfirm()
        {
            var org = Org.Sample();
            // A poregsettings row named licensekey is read by the plug-in as a stored key. This
            // value can't be confirmed, which gives a different message than having no row at all,
            // and the powerHierarchy property is still present but null.
            var setting = new Microsoft.Xrm.Sdk.Entity("poregsettings");
            setting["poregsettingname"] = "licensekey";
            setting["poregsettingdefaultvalue"] = "abc";
            org.Service.Create(setting);

            var result = org.Run("Hierarchy", "PowerHierarchy" + Org.ChildCase + "|incident");

            Assert.False(result.GetProperty("Success").GetBoolean());
            Assert.Equal("The licence key for PowerHierarchy can't be confirmed.", result.GetProperty("ErrorMsg").GetString());
            Assert.Equal(System.Text.Json.JsonValueKind.Null, result.GetProperty("powerHierarchy").ValueKind);
        }

        [Fact]
        public void TreeIsRootedAtTheParentWithStartPointArticleAndRelationship()
        {
            // Calling the generator directly skips the licence check that the plug-in applies.
            var tree = new PowerHierarchyGenerator(Org.Sample().Service).GeneratePowerHierarchy(Org.ChildCase, "incident");

            Assert.Equal(Org.RootCase, tree.ID);
            Assert.Equal("Printer fleet", tree.DisplayName);
            Assert.False(tree.IsStartPoint);
            // The starting case sits one level below the root, and it alone carries IsStartPoint.
            var child = Assert.Single(tree.SubHierarchies, n => n.ID == Org.ChildCase);
            Assert.True(child.IsStartPoint);
            Assert.Equal("Printer jams", child.DisplayName);
            var article = Assert.Single(tree.SubHierarchies, n => n.IsPrimary);
            Assert.Equal("Printer FAQ", article.DisplayName);
            Assert.Equal("relationship_relatedcase", Assert.Single(child.SubHierarchies).TypeName);
        }

        [Fact]
        public void ProductStartAndOptionCaseTypeBuildATree()
        {
            var org = Org.Sample();
            // A product created with no attributes still yields a tree with exactly one
            // related-case relationship node.
            string product = org.Service.Create(new Entity("product")).ToString();
            var productTree = new PowerHierarchyGenerator(org.Service).GeneratePowerHierarchy(product, "product");
            Assert.Equal("relationship_relatedcase", Assert.Single(productTree.SubHierarchies).TypeName);

            var incident = new Entity("incident");
            incident["title"] = "Toner low";
            // This case has no parent, so the tree is rooted at the case itself, and no node under
            // it is marked primary.
            incident["casetypecode"] = new OptionSetValue(1);
            var caseTree = new PowerHierarchyGenerator(org.Service).GeneratePowerHierarchy(org.Service.Create(incident).ToString(), "incident");
            Assert.Equal("Toner low", caseTree.DisplayName);
            Assert.DoesNotContain(caseTree.SubHierarchies, n => n.IsPrimary);
        }

        [Fact]
        public void ArticleRowsAreNamedAfterTheLinkedRecord()
        {
            var org = Org.Sample();
            // An annotation row pointing at the incident type makes a further knowledgearticle
            // node appear that is not primary; its display name comes from the case it links to,
            // not from an article.
            var annotation = new Entity("entity_annotation");
            annotation["logicalblockid"] = "incident";
            annotation["objecttypecode"] = 1;
            org.Service.Create(annotation);

            var tree = new PowerHierarchyGenerator(org.Service).GeneratePowerHierarchy(Org.ChildCase, "incident");

            Assert.Equal("Printer jams", Assert.Single(tree.SubHierarchies, n => n.TypeName == "knowledgearticle" && !n.IsPrimary).DisplayName);
        }

        [Fact]
        public void EmptyIdOrTypeBuildsNothing()
        {
            var generator = new PowerHierarchyGenerator(Org.Sample().Service);

            // An empty id or a null type name makes the generator return null rather than throw.
            Assert.Null(generator.GeneratePowerHierarchy("", "incident"));
            Assert.Null(generator.GeneratePowerHierarchy(Org.ChildCase, null));
        }
    }
}
