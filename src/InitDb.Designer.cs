using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TalroNix.OnePassword {
    [DbContext(typeof(Db))]
    [Migration("00000000000000_InitDb")]
    public partial class InitDb : Migration {
        /// <summary>
        /// Initializes a new instance of the <see cref="InitDb"/> class.
        /// </summary>
        public InitDb() {
        }
    }
}
