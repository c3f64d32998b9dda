/*
 * Builds a pair of KScript scripts, a forward step and its undo, that move each row's text owner
 * value into reference columns user_id and guest_id when a table changes from one to the other.
 * For first checks that the dropped and added columns fit this pattern. It then builds the script
 * line by line: the user branch first, then the guest branch. Each branch is written only when its
 * column, and for guests the referenced table's key, can be found. The forward script is returned
 * as a RunStep with the backward script attached as its Undo.
 */
using KScript.Syntax;
using KScript.Syntax.Text;

namespace KScript.Data.Migrations
{
    /// <summary>
    /// When a table trades its text owner column for user_id and guest_id, every row's owner is copied
    /// across: 'user:x' becomes user_id x and 'guest:x' becomes guest_id x, the guest being added to the
    /// guests table when it isn't there yet. A row with no owner gets neither. The undo writes owner back.
    /// </summary>
    internal static class OwnerBackfill
    {
        public static RunStep? For(string table, TableSpec after,
            List<ColumnSpec> oldOnly, List<ColumnSpec> newOnly, Schema target)
        {
            var owner = oldOnly.FirstOrDefault(c => c.Name == "owner" && c.Kind == ColumnKind.Text);
            var user = newOnly.FirstOrDefault(c => c.Name == "user_id" && c.References != null);
            var guest = newOnly.FirstOrDefault(c => c.Name == "guest_id" && c.References != null);
            var key = after.Columns.FirstOrDefault(c => c.IsKey)?.Name;
            // Null means no backfill is needed: the table must lose a text owner column, gain at
            // least one referencing user_id or guest_id, and still have a key column that the row
            // updates can match on.
            if (owner == null || (user == null && guest == null) || key == null) return null;
            var quoted = MigrationWriter.Text(table);
            // Each generated update finds its row again by the table's key, for example where(id:
            // $row.id).
            string findRow = $"@db({quoted})->where({key}: $row.{key})";
            var up = new List<string> {
                "// owner ('user:12' or 'guest:<id>') is now the user and guest fields: copy each row's owner across.",
                "for row in @db(" + quoted + ")->get() {",
                "  $owner = $row.owner ?? ''"
            };
            var down = new List<string> {
                "// Put each row's owner back as text.",
                "for row in @db(" + quoted + ")->get() {"
            };
            var guests = guest == null ? null : target.Table(guest.References!);
            // guestKey stays null when there is no guest_id, when its referenced table isn't in
            // the target schema, or when that table has no key column; in each of these cases no
            // guest branch is written.
            var guestKey = guests?.Columns.FirstOrDefault(c => c.IsKey);
            if (user != null)
            {
                // In the undo, a row with both user_id and guest_id set would have its user owner
                // overwritten by the guest branch; continue stops after the user branch, so that
                // row gets user. It is only written when a guest branch follows.
                bool exclusive = guestKey != null;
                up.Add("  if $owner->starts_with('user:') {");
                up.Add(
                    $"    {findRow}->update(user_id: $owner->replace('user:', ''){ToKey(user)})");
                if (exclusive) up.Add("    continue");
                up.Add("  }");
                down.Add("  if $row.user_id != null {");
                down.Add("    " + findRow + "->update(owner: \"user:{ $row.user_id }\")");
                if (exclusive) down.Add("    continue");
                down.Add("  }");
            }
            if (guestKey != null)
            {
                var guestsTable = target.Table(guest!.References!);
                var quotedGuests = MigrationWriter.Text(guestsTable.Name);
                // Only timestamp columns the guests table really has are filled; with both present
                // this gives ", created_at: @now(), updated_at: @now()".
                var stamps = String.Concat(new[] { "created_at", "updated_at" }
                                           .Where(c => guestsTable.Column(c) != null)
                                           .Select(c => ", " + c + ": @now()"));
                // The count check means a guest id shared by several rows is inserted only once.
                // This runs before guest_id is set, so the reference points at an existing guest.
                string noted = $"@db({quotedGuests})->where({guestKey.Name}: $guest)->count() == 0";
                up.Add("  if $owner->starts_with('guest:') {");
                up.Add("    $guest = $owner->replace('guest:', '')" + ToKey(guest));
                up.Add($"    if {noted} {{");
                up.Add($"      @db({quotedGuests})->insert({{ {guestKey.Name}: $guest{stamps} }})");
                up.Add("    }");
                up.Add("    " + findRow + "->update(guest_id: $guest)");
                up.Add("  }");
                down.Add("  if $row.guest_id != null {");
                down.Add("    " + findRow + "->update(owner: \"guest:{ $row.guest_id }\")");
                down.Add("  }");
            }
            up.Add("}");
            down.Add("}");
            return new RunStep(0, null, null, up) { Table = table,
                Undo = new RunStep(0, null, null, down) { Table = table } };
        }

        /// <summary>
        /// The id cut out of the owner text is a string, so it is converted only when the new
        /// column is an integer.
        /// </summary>
        private static string ToKey(ColumnSpec column)
            => column.Kind == ColumnKind.Integer ? "->to_int()" : string.Empty;
    }
}
