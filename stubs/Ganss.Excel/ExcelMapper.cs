// Stand-in for the ExcelMapper package (namespace Ganss.Excel), which no registry here serves.
// It holds only what the DraftingService calls: ColumnAttribute, MappingDirections and
// ExcelMapper.Save, which writes a real .xls sheet through NPOI: a header row of the Column
// names, then a row per object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NPOI.HSSF.UserModel;

namespace Ganss.Excel
{
    public enum MappingDirections
    {
        Both
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute(string name, MappingDirections directions)
        {
            Name = name;
            Directions = directions;
        }

        public string Name { get; }
        public MappingDirections Directions { get; }
    }

    public class ExcelMapper
    {
        public void Save<T>(Stream stream, IEnumerable<T> objects)
        {
            var columns = typeof(T).GetProperties()
                .Select(p => (Property: p, Column: p.GetCustomAttribute<ColumnAttribute>()))
                .Where(c => c.Column != null)
                .ToList();

            var workbook = new HSSFWorkbook();
            var sheet = workbook.CreateSheet();
            var header = sheet.CreateRow(0);
            for (var i = 0; i < columns.Count; i++)
            {
                header.CreateCell(i).SetCellValue(columns[i].Column.Name);
            }

            var rowIndex = 1;
            foreach (var item in objects)
            {
                var row = sheet.CreateRow(rowIndex++);
                for (var i = 0; i < columns.Count; i++)
                {
                    var value = columns[i].Property.GetValue(item);
                    var cell = row.CreateCell(i);
                    if (value is IConvertible convertible && value is not string)
                    {
                        cell.SetCellValue(convertible.ToDouble(null));
                    }
                    else
                    {
                        cell.SetCellValue(value?.ToString());
                    }
                }
            }

            workbook.Write(stream, true);
        }
    }
}
