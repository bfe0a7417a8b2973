/*
 * Shows one replay comment through an inner comment element, feeding it the sender and the
 * comment's message and date, and hands this editor to the owner's callback when delete is
 * clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using QuabeVio.Shared.Data.Accounts;
using QuabeVio.Shared.Data.Replays;

namespace QuabeVio.MissionControl.Elements;

/// <summary>
/// Interface logic for ReplayCommentEditor.xaml
/// </summary>
public partial class ReplayCommentEditor : UserControl
{
    /// <summary>
    /// If no handler is set, a delete click does nothing.
    /// </summary>
    public Action<ReplayCommentEditor> OnDelete;
    
    private PlayerAccountPublicInfo _commentPlayer;
    public PlayerAccountPublicInfo CommentPlayer
    {
        get => _commentPlayer;
        set
        {
            _commentPlayer = value;
            comment.SenderPlayer = value;
        }
    }

    private ReplayCommentData _commentData;
    public ReplayCommentData CommentData
    {
        get => _commentData;
        set
        {
            // Only the message and date go through here; the sender is set separately through
            // CommentPlayer, so both setters are needed for a complete comment.
            _commentData = value;
            
            comment.Message = value.CommentContent;
            comment.Date = value.Date;
        }
    }
    
    public ReplayCommentEditor()
    {
        InitializeComponent();
    }

    private void OnDeleteClicked(object sender, RoutedEventArgs e)
    {
        OnDelete?.Invoke(this);
    }
}
