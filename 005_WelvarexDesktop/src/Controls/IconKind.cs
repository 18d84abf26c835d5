/*
 * Names every icon a control can draw, grouped by role in the inline comments. None is first, so
 * it is the value zero and the default.
 */
namespace Welvarex.Desktop.Controls;

public enum IconKind
{
    None,
    // navigation / folders
    Mail, Inbox, Sent, Drafts, Archive, Spam, Trash, Folder,
    Contacts, Calendar, Tasks, Search, Settings, Help, Account, Profile,
    // actions
    Sync, Compose, Undo, Redo, Reply, ReplyAll, Forward, MarkRead, Star, Move,
    More, Filter, Sort, Attach, ChevronRight, ChevronDown, ChevronUp,
    Close, Plus, Check,
    // chrome
    Terminal, Sparkles, Sun, Moon, Image, Link, Bold, Italic, Underline, List,
    Quote, Bell, Download, Open, Eye,
    // status / system
    Warning, ErrorCircle, Info, SuccessCircle, Lock, SidebarLeft, SidebarRight,
    PanelBottom, Layout, Wifi, Dot, File,
    // misc
    Command, Send, Save, Edit, Paperclip, Bolt, Minimize, Maximize, Restore,
    ArrowLeft, EyeOff, Server, Clock, Flag, Board, Code, Heading, ListNumbers,
    Checklist, AlignLeft, AlignCenter, AlignRight, Phone, Globe, Gift,
    Building, MapPin, Copy, Repeat, Tag, Inbox2,
    Today,
    /// <summary>
    /// No member has an explicit value, so inserting an entry anywhere but the end shifts the
    /// number of every entry after it.
    /// </summary>
    Delete, Attachment, Stack, ArrowRight,
}
