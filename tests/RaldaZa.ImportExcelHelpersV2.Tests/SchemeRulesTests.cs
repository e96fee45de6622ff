/*
 * Tests ExcelFaConfigHelper as loaded from scheme.xml. The tests cover choosing an Fa's ident
 * block, switching which match rule an ident uses, swapping rule patterns by option key, reading
 * options and finding Fa items and fields by text. xUnit builds a new class instance for each
 * test, so each test starts from a fresh _config.
 */
using Xunit;
using static RaldaZa.ImportExcelHelpersV2.Tests.Helpers;

namespace RaldaZa.ImportExcelHelpersV2.Tests
{
    public class SchemeRulesTests
    {
        private readonly ExcelFaConfigHelper _config = new ExcelFaConfigHelper(Scheme);

        [Fact]
        public void ChangeIdentFaSelectsTheBlockListingTheFa()
        {
            // Idents stays empty until ChangeIdentFa picks a block. An unknown Fa name gets the
            // 清单/定额 block.
            Assert.Empty(_config.Idents);
            _config.ChangeIdentFa("措施项目");
            Assert.Equal(new[] { "措施清单" }, _config.Idents.Keys);
            _config.ChangeIdentFa("其它");
            Assert.Equal(new[] { "清单", "定额" }, _config.Idents.Keys);

            var fresh = new ExcelFaConfigHelper(Scheme);
            fresh.ChangeIdentFa("未知");
            Assert.Equal(new[] { "清单", "定额" }, fresh.Idents.Keys);
        }

        [Fact]
        public void MatchSelectionAndOptionKeysChangeTheUsedRule()
        {
            _config.ChangeIdentFa("分部分项");
            Assert.True(_config.GetMatchValue("清单", "项目编码"));

            // After SetMatchValue, 项目名称 is the only rule in use for 清单. An ident that does not
            // exist reports false.
            _config.SetMatchValue("清单", "项目名称");
            Assert.True(_config.GetMatchValue("清单", "项目名称"));
            Assert.False(_config.GetMatchValue("清单", "项目编码"));
            Assert.False(_config.GetMatchValue("无", "项目编码"));

            // Even the partial ident "清" switches 清单 back to 项目编码.
            _config.SetMatchValues("清", "项目编码");
            Assert.True(_config.GetMatchValue("清单", "项目编码"));
            Assert.False(_config.GetMatchValue("清单", "项目名称"));

            // This keeps the rule object itself, so the asserts below show ReSetIdentMatches
            // changing its pattern in place. 2008 gives nine digits, 2013 gives twelve, and the
            // 项目名称 rule keeps ^清单.
            var code = _config.Idents["清单"].Matches["项目编码"];
            _config.ReSetIdentMatches("2008");
            Assert.Equal(@"^\d{9}$", code.Match);
            Assert.True(code.IsMatch("010101001"));
            _config.ReSetIdentMatches("2013");
            Assert.Equal(@"^\d{12}$", code.Match);
            Assert.Equal("^清单", _config.Idents["清单"].Matches["项目名称"].Match);
        }

        [Fact]
        public void OptionValuesAndItemsConvertOrFallBack()
        {
            // Items keep their scheme order, 1, 2, 0. Asking for 编码列 as int falls back to 0, and
            // an unknown name gives an empty list.
            Assert.Equal(2, _config.GetOptionValueByName<int>("精度"));
            Assert.Equal(new[] { 1, 2, 0 }, _config.GetOptionItemsByName<int>("精度"));
            Assert.Equal(new[] { "项目编码", "项目名称" }, _config.GetOptionItemsByName<string>("编码列"));
            Assert.Empty(_config.GetOptionItemsByName<string>("无"));
            Assert.Equal(0, _config.GetOptionValueByName<int>("编码列"));

            // Setting an option that does not exist creates it.
            _config.SetOptionValueByName("新选项", 5);
            Assert.True(_config.ExistOption("新选项"));
            Assert.Equal(5, _config.GetOptionValueByName<int>("新选项"));
        }

        [Fact]
        public void FaItemsAndFieldsAreFoundByTheirMatchText()
        {
            // A name without a match, and an empty one, both fall back to 分部分项.
            Assert.Equal("措施项目", _config.GetMatchOrDefaultFaItem("总价措施表").Caption);
            Assert.Equal("分部分项", _config.GetMatchOrDefaultFaItem("其它表").Caption);
            Assert.Equal("分部分项", _config.GetMatchOrDefaultFaItem("").Caption);

            var fa = _config.Items[0];
            Assert.Equal("Code", fa.GetMathed("编码").Name);
            Assert.Equal("Unit", fa.GetMathed("计量单位").Name);
            // The single character "码" finds no field, though "编码" finds Code.
            Assert.Null(fa.GetMathed("码"));
        }
    }
}
