/*
 * Checks that TypeMapping follows the attributes: entity name, mapped members including an
 * overridden one, identifier fields, and an unattributed member left out. A load expression built
 * from both identifier values must fetch exactly one row of a two-key table. A class without
 * Persistent has no mapping at all.
 */
using System;
using System.Linq;
using Solvotor.Opf3.Mapping;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Storages.Oracle;
using Xunit;

namespace Solvotor.Opf3.Tests.Queries
{
	[Persistent("QPair")]
	public class Pair
	{
		[Field("KeyA", Identifier = true)]
		public int A { get; set; }

		[Field("KeyB", Identifier = true)]
		public string B { get; set; }

		[Field("Label")]
		public virtual string Text { get; set; }

		/// <summary>
		/// Has no Field attribute, so it is not mapped and a loaded Pair returns it as null.
		/// </summary>
		public string Note { get; set; }
	}

	public class SubPair : Pair
	{
		/// <summary>
		/// Redeclared without an attribute, yet the test expects Text to stay mapped on SubPair.
		/// </summary>
		public override string Text { get; set; }
	}

	public class Plain
	{
		[Field("Id")]
		public int Id { get; set; }
	}

	public class MappingTests
	{
		[Fact]
		public void MappingNamesEntityIdentifiersAndSkipsUnmarkedMember()
		{
			TypeMapping mapping = TypeMapping.GetTypeMapping(typeof(Pair));
			Assert.Equal("QPair", mapping.PersistentAttribute.Entity);
			Assert.Equal(new[] { "A", "B", "Text" }, mapping.Members.Select(m => m.Name).OrderBy(n => n).ToArray());
			Assert.Equal(new[] { "A", "B", "Text" }, TypeMapping.GetTypeMapping(typeof(SubPair)).Members.Select(m => m.Name).OrderBy(n => n).ToArray());
			Assert.Equal(new[] { "KeyA", "KeyB" }, mapping.Members.GetIdentifierMemberMappings().Select(m => m.FieldAttribute.FieldName).OrderBy(n => n).ToArray());
			Assert.Null(mapping.Members.GetMemberInfoByName("Note"));
		}

		[Fact]
		public void LoadExpressionLoadsRowByAllIdentifiers()
		{
			OracleStorage storage = new OracleStorage("Data Source=" + Db.NewFile());
			storage.ExecuteCommand(new SqlQuery("CREATE TABLE QPair (KeyA INTEGER, KeyB TEXT, Label TEXT, PRIMARY KEY (KeyA, KeyB))"));
			ObjectContext context = new ObjectContext(storage);
			// Each row shares one key part with another, so the load must match both KeyA and KeyB
			// to find (1, "y").
			foreach (Pair p in new[] { new Pair { A = 2, B = "y", Text = "c" }, new Pair { A = 1, B = "x", Text = "a" }, new Pair { A = 1, B = "y", Text = "b", Note = "n" } })
				context.PersistChanges(p, PersistDepths.Flat);

			Pair back = new ObjectContext(storage).GetObject<Pair>(Expression.CreateLoadExpression(new Pair { A = 1, B = "y" }));
			Assert.Equal("b", back.Text);
			Assert.Null(back.Note);
		}

		[Fact]
		public void ClassWithoutPersistentAttributeHasNoMapping()
		{
			Assert.False(TypeMapping.HasPersistentMapping(typeof(Plain)));
			// Besides HasPersistentMapping returning false, GetTypeMapping throws
			// ArgumentException for such a type.
			Assert.Throws<ArgumentException>(() => TypeMapping.GetTypeMapping(typeof(Plain)));
		}
	}
}
