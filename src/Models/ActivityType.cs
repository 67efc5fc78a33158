/*
 * Defines ten activity kinds numbered from zero in declaration order, so inserting a member
 * renumbers those after it.
 */
namespace ObroLio.Resources.Models;

/// <summary>
/// 动态活动类型枚举
/// </summary>
public enum ActivityType
{
    add,
    
    link_invite,
    
    invite,
    
    rename,
    
    delete,
    
    transfer,
    
    move,
    
    file_comment,
    
    at,
    
    update
}
