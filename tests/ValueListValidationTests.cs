/*
 * Checks that an activated value-list rule tests each new item name of its named list against its
 * regular expression, adds matching names, and blocks others with the rule's failure message; a
 * rule that names no list did not stop an item being added to another list.
 */
using Xunit;

namespace Tests
{
    public class ValueListValidationTests
    {
        [Fact]
        public void NewItemsMustMatchTheActiveListsPattern()
        {
            var vault = new TestVault(@"{""ValuelistOperations"":{""ValuelistValidation"":[
                {""Activated"":true,""Valuelist"":""VL.Country"",""RegExp"":""^[A-Z][a-z]+$"",""ValidationFailedMessage"":""One capitalised word.""},
                {""Activated"":true,""RegExp"":""^$"",""ValidationFailedMessage"":""No list, no validation.""}]}}");
            // Denmark matches one capital followed by lowercase letters, so it is added.
            Assert.StartsWith("added: Denmark", vault.Run(@"{""op"":""add-item"",""list"":""VL.Country"",""name"":""Denmark""}"));
            Assert.StartsWith("blocked: One capitalised word.", vault.Run(@"{""op"":""add-item"",""list"":""VL.Country"",""name"":""den mark""}"));
            // The list-less rule's pattern only matches an empty name, so this name being added
            // shows that rule was not applied here.
            Assert.StartsWith("added: any thing 42!", vault.Run(@"{""op"":""add-item"",""list"":""VL.ProjectCode"",""name"":""any thing 42!""}"));
        }
    }
}
