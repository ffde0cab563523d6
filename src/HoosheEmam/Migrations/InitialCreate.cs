/*
 * Declares the first migration for BotDbContext. Its Up and Down steps issue no schema operations,
 * so applying or reverting it leaves the database as it is; the tables come from the raw CREATE
 * TABLE IF NOT EXISTS statements in HandleUpdateAsync. BuildTargetModel records the model this
 * migration corresponds to. It lists ChatMessage with an identity integer key, three required text
 * columns and a timestamp defaulting to now(). It also lists UserChatMapping with non-null
 * timestamps defaulting to now() and a counter defaulting to 0. These column types and defaults
 * match the raw SQL: integer identity by default, text, timestamptz and bigint. The Migration
 * attribute's id orders this migration among any others.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace HoosheEmam.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(BotDbContext))]
    [Migration("20251212045739_InitialCreate")]
    public class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {

        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.0")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // Generated integer keys use GENERATED BY DEFAULT AS IDENTITY, the same clause as the
            // raw chat_messages statement.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("ChatMessage", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer");

                    // Because the identity is "by default", an explicit Id in an insert is
                    // accepted instead of rejected.
                    NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<int>("Id"));

                    b.Property<string>("ChatId")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("Message")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<string>("Role")
                        .IsRequired()
                        .HasColumnType("text");

                    // Nullable, so an insert that leaves it unset gets now() from the database.
                    b.Property<DateTime?>("Timestamp")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("now()");

                    b.HasKey("Id");

                    b.ToTable("chat_messages");
                });

            // Unlike ChatMessage, this key has no value generation; the Telegram user id is stored
            // as given.
            modelBuilder.Entity("UserChatMapping", b =>
                {
                    b.Property<long>("TelegramUserId")
                        .HasColumnType("bigint");

                    b.Property<string>("ChatId")
                        .IsRequired()
                        .HasColumnType("text");

                    b.Property<DateTime>("CreatedAt")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("now()");

                    b.Property<DateTime>("LastInteraction")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("timestamp with time zone")
                        .HasDefaultValueSql("now()");

                    // An insert that leaves the counter at the CLR default 0 omits the column, so
                    // the database default 0 applies.
                    b.Property<int>("MessageCount")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("integer")
                        .HasDefaultValue(0);

                    b.HasKey("TelegramUserId");

                    b.ToTable("UserChatMappings");
                });
#pragma warning restore 612, 618
        }
    }
}
