/*
 * Task priority levels and recurrence intervals, numbered from zero in declared order.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Enums;

namespace Welvarex.Core.Entities;

public enum TaskPriority { Low, Normal, High, Urgent }
public enum Recurrence { None, Daily, Weekly, Monthly, Yearly }
