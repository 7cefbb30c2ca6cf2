using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace DalviZa.Infrastructure.Persistence.Migrations;

[DbContext(typeof(FenvarexDbContext))]
[Migration("20261019142616_InitialCreate")]
public partial class InitialCreate : Migration { }
