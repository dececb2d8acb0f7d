/*
 * Checks the record store on its own, with no app or server. Each test gets a new CloudDB that is
 * made DB.current, with an empty account and a new temporary persistentDataPath. The tests trace
 * how many writes bump the version, that writes replace by id and keep list order, how paging
 * clips, and that a second CloudDB reloads the first one's local copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ivy;
using UnityEngine;
using Xunit;

namespace Ivy.Tests
{
    // The record store as the app uses it: CloudDB is DB.current, records go through SetRecord,
    // DeleteRecord and GetRecords, and each local write bumps the dataset version.
    public class DBTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test starts with an
        /// empty store.
        /// </summary>
        private readonly CloudDB db = new CloudDB();

        public DBTests()
        {
            // A new temporary folder per test keeps the local copies that tests write apart, so
            // one test's saves are never reloaded in another.
            Application.persistentDataPath = Directory.CreateTempSubdirectory("ivy-db").FullName;
            Cloud.account = "";
            DB.current = db;
        }

        private Item NewItem(string id, string name)
        {
            return new Item { id = id, name = name };
        }

        [Fact]
        public void SetRecordInsertsOrReplacesByIdAndBumpsTheVersion()
        {
            db.SetRecord<Item>(NewItem("a", "Bread"));
            db.SetRecord<Item>(NewItem("b", "Milk"));
            db.SetRecord<Item>(NewItem("a", "Rye bread"));
            db.SetRecord<Item>(db.GetRecord<Item>("b"));

            // Four SetRecord calls give version 4. That includes the re-save of the unchanged "b"
            // and the replacement of "a", which keeps its first place in the list.
            Assert.Equal(4, db.data.version);
            Assert.Equal(new[] { "Rye bread", "Milk" }, db.GetRecords<Item>().ConvertAll(i => i.name));
            Assert.Equal(1, db.GetRecordIndex<Item>("b"));
            Assert.Equal(-1, db.GetRecordIndex<Item>("c"));
            Assert.Equal("Milk", db.FindRecord<Item>("name", "Milk").name);
        }

        [Fact]
        public void DeleteRecordRemovesByIdAndCountsEveryCall()
        {
            db.SetRecord<Category>(new Category { id = "c1", name = "Drinks" });
            db.SetRecord<Category>(new Category { id = "c2", name = "Food" });

            db.DeleteRecord<Category>(new Category { id = "c1" });
            db.DeleteRecord<Category>(new Category { id = "missing" });

            // Two sets and two deletes give version 4, and the delete of an unknown id still
            // counts.
            Assert.Equal(4, db.data.version);
            Assert.Equal(new[] { "c2" }, db.GetRecords<Category>().ConvertAll(c => c.id));
            Assert.Null(db.GetRecord<Category>("c1"));
        }

        [Fact]
        public void GetRecordsPagesAndClipsToTheList()
        {
            for (int i = 0; i < 5; i++) db.SetRecord<Item>(NewItem("i" + i, "Item " + i));

            // A count of 0 returns the whole list here, all five items.
            Assert.Equal(5, db.GetRecords<Item>(0, 0).Count);
            Assert.Equal(new[] { "i1", "i2" }, db.GetRecords<Item>(1, 2).ConvertAll(i => i.id));
            // Start 3 with count 10 is clipped to the two items that remain, i3 and i4.
            Assert.Equal(new[] { "i3", "i4" }, db.GetRecords<Item>(3, 10).ConvertAll(i => i.id));
            // The page after the last one is empty.
            Assert.Empty(db.GetRecords<Item>(5, 2));
            Assert.Empty(db.GetRecords<Item>(9, 0));
            // The returned list is a copy: changing it leaves the store as it was.
            db.GetRecords<Item>().Clear();
            Assert.Equal(5, db.data.items.Count);
        }

        [Fact]
        public void LocalCopyAtTheAskedVersionLoadsWithoutTheCloudAndRelinks()
        {
            db.SetRecord<Category>(new Category { id = "c1", name = "Drinks" });
            Item item = NewItem("a", "Water");
            item.cat = "c1";
            db.SetRecord<Item>(item);

            // This second store reads the same persistentDataPath. Version 2 matches the two
            // writes above, so Load takes the local copy and sets itself as DB.current.
            CloudDB reloaded = new CloudDB();
            bool? loaded = null;
            reloaded.Load(2, ok => loaded = ok);

            Assert.True(loaded);
            Assert.Same(reloaded, DB.current);
            Assert.Equal(2, reloaded.data.version);
            // Category is resolved from the item's cat, "c1", to the loaded category, so links
            // work again after the load.
            Assert.Equal("Drinks", reloaded.GetRecord<Item>("a").Category);
        }
    }
}
