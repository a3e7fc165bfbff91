using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

namespace TalroNix.OnePassword {
    public partial class InitDb : Migration {
        /// <summary>
        /// Initializes a new instance of the <see cref="InitDb"/> class.
        /// </summary>
        public InitDb() {
        }
    }
}
