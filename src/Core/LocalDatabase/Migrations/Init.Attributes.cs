using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TalroNix.OnePassword.Core.LocalDatabase.Migrations
{
    [DbContext(typeof(LocalContext))]
    [Migration("20160823111605_Init")]
    public partial class Init : Migration
    {
    }
}
