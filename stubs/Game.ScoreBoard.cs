// Stand-in for the host game's score board (UI, UI.ScoreBoard) with its native four: score
// bar, rows and indicators, the floating layout that reorders the rows, and the floating score
// labels with their pool.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Game;
using Game.Scores;
using Player;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class ScoreBar : MonoBehaviour
    {
        public RectTransform[] finishModeTargets;

        /// <summary>Along the bar by score; a player at the target score goes to its finish spot.</summary>
        public Vector2 GetPositionFromScore(int score, int playerIndex)
        {
            int target = GameManager.instance.networkVariables.currentGameRules.Value.pointsToWin;
            if (score >= target) return finishModeTargets[playerIndex].anchoredPosition;
            return new Vector2(((RectTransform)transform).rect.width * score / Math.Max(1, target), 0f);
        }
    }

    /// <summary>Lays its elements out through a layout group and reorders them.</summary>
    public class FloatingLayout : MonoBehaviour
    {
        public LayoutGroup layout;
        public FloatingLayoutElement[] elements = new FloatingLayoutElement[0];

        private void Awake()
        {
            if (layout != null) GetElements();
        }

        public void GetElements()
        {
            Transform holder = layout.transform;
            elements = Enumerable.Range(0, holder.childCount)
                .Select(index => holder.GetChild(index).GetComponent<FloatingLayoutElement>())
                .Where(element => element != null).ToArray();
        }

        /// <summary>Puts elements[order[i]] at position i.</summary>
        public void Reorder(int[] order)
        {
            FloatingLayoutElement[] placed = order.Select(index => elements[index]).ToArray();
            for (int position = 0; position < placed.Length; position++) placed[position].transform.SetSiblingIndex(position);
            LayoutRebuilder.ForceRebuildLayoutImmediate(layout.transform as RectTransform);
        }
    }

    /// <summary>An element of a FloatingLayout; it keeps a placeholder child of its own size.</summary>
    public class FloatingLayoutElement : MonoBehaviour
    {
        public FloatingLayout layout;
        public FloatingLayoutElement previous;
        public FloatingLayoutElement next;
        private RectTransform _placeHolder;

        private void Awake()
        {
            GameObject holder = new GameObject(name + "_placeHolder", typeof(RectTransform), typeof(LayoutElement));
            _placeHolder = (RectTransform)holder.transform;
            _placeHolder.SetParent(transform, false);
            ResetPlaceHolder();
        }

        public void ResetPlaceHolder()
        {
            _placeHolder.anchorMin = Vector2.zero;
            _placeHolder.anchorMax = Vector2.one;
            _placeHolder.sizeDelta = Vector2.zero;
            _placeHolder.anchoredPosition = Vector2.zero;
        }

        public void GetNeighbours()
        {
            int index = transform.GetSiblingIndex();
            Transform parent = transform.parent;
            previous = index > 0 ? parent.GetChild(index - 1).GetComponent<FloatingLayoutElement>() : null;
            next = index + 1 < parent.childCount ? parent.GetChild(index + 1).GetComponent<FloatingLayoutElement>() : null;
        }
    }

    /// <summary>A text that shows under a parent for a while, then goes back to its generator.</summary>
    public class FloatingTextLabel : MonoBehaviour
    {
        public TMP_Text label;
        public RectTransform mainContainer;
        public FloatingTextLabelGenerator generator;
        public float duration;
        private float remaining;

        public void Init(Transform parent, float duration)
        {
            mainContainer.SetParent(parent, false);
            this.duration = duration;
            remaining = duration;
            gameObject.SetActive(true);
        }

        private void Update()
        {
            remaining -= Time.deltaTime;
            if (remaining <= 0f) generator.CleanUp(this);
        }
    }

    public class FloatingTextLabelGenerator : MonoBehaviour
    {
        private readonly Stack<FloatingTextLabel> pool = new Stack<FloatingTextLabel>();
        public float labelDuration = 1.2f;

        public FloatingTextLabel Spawn(Transform parent, string text)
        {
            FloatingTextLabel floatingTextLabel = pool.Count > 0 ? pool.Pop() : Create();
            floatingTextLabel.label.text = text;
            floatingTextLabel.Init(parent, labelDuration);
            return floatingTextLabel;
        }

        /// <summary>Puts a label back in the pool.</summary>
        public void CleanUp(FloatingTextLabel floatingTextLabel)
        {
            if (pool.Contains(floatingTextLabel)) return;
            floatingTextLabel.gameObject.SetActive(false);
            floatingTextLabel.mainContainer.SetParent(transform, false);
            pool.Push(floatingTextLabel);
        }

        private FloatingTextLabel Create()
        {
            GameObject container = new GameObject("FloatingTextLabel", typeof(RectTransform));
            container.SetActive(false);
            FloatingTextLabel floatingTextLabel = container.AddComponent<FloatingTextLabel>();
            floatingTextLabel.mainContainer = (RectTransform)container.transform;
            floatingTextLabel.generator = this;
            GameObject text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(container.transform, false);
            floatingTextLabel.label = text.AddComponent<TMP_Text>();
            return floatingTextLabel;
        }
    }
}

namespace UI.ScoreBoard
{
    [Serializable]
    public class PositionEase
    {
        public RectTransform target;
        public float damping = 0.2f;
        public float initializationFactor = 1f;
    }

    public class PlayerScoreIndicator : MonoBehaviour
    {
        public TMP_Text scoreLabel;
        public RectTransform movingTarget;
        public PositionEase positionEase = new PositionEase();
        public ScoreBar scoreBar;
        public RectTransform currentTransform;

        /// <summary>Moves towards the score's spot; true when the score reaches the finish screen.</summary>
        public bool MoveToScore(int score, int playerIndex)
        {
            scoreLabel.text = score.ToString();
            movingTarget.anchoredPosition = scoreBar.GetPositionFromScore(score, playerIndex);
            positionEase.target = movingTarget;
            return score >= GameManager.instance.networkVariables.currentGameRules.Value.pointsToWin;
        }
    }

    public class PlayerScoreElement : MonoBehaviour
    {
        public TMP_Text roundTimeLabel;
        public RawImage playerCarThumbnail;
        public TMP_Text scoreLabel;
        public TMP_Text playerNameLabel;
        public Image playerAvatar;
        public RectTransform checkPointIndicatorsHolder;
        public RectTransform labelsHolder;
        public PlayerScoreIndicator playerScoreIndicator;

        public void Reset(PlayerScore playerScore)
        {
            playerNameLabel.text = playerScore.playerName;
            scoreLabel.text = string.Empty;
            roundTimeLabel.text = string.Empty;
        }
    }

    public class ScoreBoardMenu : MonoBehaviour
    {
        public ScoreBar mainScoreBar;
        public PlayerScoreElement[] playersScoreElements;
        public PlayerScoreIndicator[] playersScoreIndicators;
        public FloatingLayout playerScoreElementsLayout;
        public FloatingTextLabelGenerator labelGenerator;

        public void Show()
        {
            gameObject.SetActive(true);
            StartCoroutine(UpdateScoresRoutine());
        }

        private struct RoundResult
        {
            public int place;
        }

        /// <summary>
        /// Shows each player's round as floating labels on the player's row, moves the indicators
        /// one a frame, then orders the rows by total score, ties by finishing rank; a player who
        /// did not finish ranks last.
        /// </summary>
        private IEnumerator UpdateScoresRoutine()
        {
            List<PlayerData> players = GameManager.Players;
            int round = GameManager.instance.networkVariables.roundIndex.Value;
            List<FloatingTextLabel> labels = new List<FloatingTextLabel>();
            for (int index = 0; index < players.Count; index++)
            {
                PlayerScoreElement row = playersScoreElements[index];
                row.Reset(players[index].score);
                foreach (ScoreChunk chunk in players[index].score.GetChunks(round))
                    labels.Add(labelGenerator.Spawn(row.labelsHolder, TextProcessor.GetChunkText(chunk)));
            }
            while (labels.Any(label => label.gameObject.activeSelf)) yield return null;

            int[] totals = new int[players.Count];
            int[] ranks = new int[players.Count];
            for (int index = 0; index < players.Count; index++)
            {
                RoundResult score = new RoundResult
                {
                    place = players[index].rank.Value >= 2 ? players[index].rank.Value - 1 : int.MaxValue
                };
                totals[index] = players[index].score.Total;
                playersScoreIndicators[index].MoveToScore(totals[index], index);
                yield return null;
                ranks[index] = Math.Min(4, score.place);
            }
            int[] order = Enumerable.Range(0, players.Count)
                .OrderByDescending(index => totals[index]).ThenBy(index => ranks[index]).ToArray();
            playerScoreElementsLayout.Reorder(order);
        }
    }
}
